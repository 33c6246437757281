using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ShutterVaultHub.Commands;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Services;
using System.Windows.Input;

namespace ShutterVaultHub.ViewModels;

/// <summary>
/// One card's mind: the NAME and the FOLDER, and whatever the Hub notices about the folder as ONE
/// thing. Shared by every place a card is made or renamed - what happens should not depend on how
/// you began.
///
/// When the folder holds an older backup deeper inside, the Hub asks whether to keep using it;
/// otherwise it tells what will happen, or why this folder can't be used.
/// </summary>
public sealed class FolderChoiceViewModel : BaseViewModel
{
    private readonly IPeopleService _people;
    private readonly string? _exceptId;

    public FolderChoiceViewModel(IPeopleService people, string? exceptId = null)
    {
        _people = people;
        _exceptId = exceptId;

        YesCommand = new RelayCommand(() => Answer(keep: true));
        NoCommand = new RelayCommand(() => Answer(keep: false));
    }

    public ICommand YesCommand { get; }
    public ICommand NoCommand { get; }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set
        {
            // SetProperty returns false for an unchanged name; nothing needs checking again then.
            if (!SetProperty(ref _name, value)) return;

            // Only the folder's FIRST suggestion follows the name - once YOU pick one, it stays.
            if (!_chosenByUser && !string.IsNullOrWhiteSpace(value))
                SetFolder(_people.SuggestedFolder(value.Trim()), byUser: false);
            else
                Recheck();
        }
    }

    private string _folder = string.Empty;
    public string Folder => _folder;

    public void SetFolder(string folder, bool byUser)
    {
        if (byUser) _chosenByUser = true;
        _folder = folder ?? string.Empty;
        // An answer belongs only to the folder it was given for. A new folder starts unanswered
        // and is checked on its own.
        _answer = null;
        OnPropertyChanged(nameof(Folder));
        Recheck();
    }

    public FolderCheck? Check => _check;

    // ---------------------------------------------------------------- what to ASK

    public string Title => string.IsNullOrWhiteSpace(Name)
        ? Loc.T("Where should the photos go?")
        : Loc.F("Where should {0} photos go?", PersonText.Possessive(Name));

    /// <summary>
    /// Null while the question about an older backup inside is unanswered, or when this folder is
    /// hard-stopped (<see cref="FolderChoiceViewModel.Check"/> carries the reason).
    /// </summary>
    public string? UseFolder =>
        _check is null || _check.Kind == FolderKind.Problem   ? null :
        _check.Kind != FolderKind.BackupInside                 ? _check.UseFolder :
        _answer == true                                        ? _check.InsideBackup :
        _answer == false                                       ? _check.NewFolderIfNo :
        null;

    public bool UsesExistingBackup =>
        _check?.Kind == FolderKind.IsBackup ||
        (_check?.Kind == FolderKind.BackupInside && _answer == true);

    /// <summary>True when the existing backup being used already knows a phone.</summary>
    public bool HasExistingPhones => UsesExistingBackup && (_info?.Devices.Count ?? 0) > 0;
    public string? ExistingPhoneName => _info?.Devices.FirstOrDefault();

    public bool ShowFound => UsesExistingBackup;
    public bool ShowQuestion => _check?.Kind == FolderKind.BackupInside && _answer is null;
    public bool ShowNote => !string.IsNullOrEmpty(NoteText);
    public bool ShowProblem => !string.IsNullOrEmpty(ProblemText);
    /// <summary>
    /// Shown as a warning when more space is recommended or the place cannot be used at all.
    /// </summary>
    public bool NoteIsWarning => _space?.Recommend == true || _space?.Usable == false;

    // ---------------------------------------------------------------- the "backup found" view

    public string FoundTitle
    {
        get
        {
            if (!UsesExistingBackup || _check is null) return string.Empty;
            // Compared ignoring case with the folder name the Hub would make for this name; only
            // then is the person named in the title.
            bool exact = string.Equals(Path.GetFileName(PeopleService.Normalize(UseFolder ?? _check.UseFolder)),
                                       PeopleService.FolderNameFor(Name), StringComparison.OrdinalIgnoreCase);
            if (_check.Kind == FolderKind.BackupInside)
                return exact ? Loc.F("✓ Keeping {0} older backup", PersonText.Possessive(Name))
                             : Loc.T("✓ Keeping the older backup");
            return exact ? Loc.F("✓ {0} backup is already here", PersonText.Possessive(Name))
                         : Loc.T("✓ This folder already has a Shutter Vault backup");
        }
    }

    /// <summary>The SPECIFIC backup folder being used - shown only for an older backup found
    /// inside the chosen folder.</summary>
    public string FoundFolder => UsesExistingBackup && _check?.Kind == FolderKind.BackupInside ? (UseFolder ?? string.Empty) : string.Empty;
    public string FoundPhones => InfoPhones;
    public string FoundCount => InfoCount;

    public string QuestionText => _check?.Kind == FolderKind.BackupInside
        ? ((_check.InsideMatchesName)
            ? Loc.F("There's an older backup of {0} in this folder. Keep using it?", PersonText.Possessive(Name))
            : Loc.F("There's an older backup in this folder ({0}). Keep using it for {1}?",
                    Path.GetFileName(PeopleService.Normalize(_check.InsideBackup ?? "")), Name))
        : string.Empty;

    /// <summary>
    /// Empty parts are skipped, so no dangling " · " appears when one part is blank.
    /// </summary>
    public string QuestionInfo => string.Join(" · ", new[] { InfoPhones, InfoCount }.Where(s => !string.IsNullOrEmpty(s)));

    private string InfoPhones
    {
        get
        {
            if (_info is null) return Loc.T("Reading…");
            if (!_info.Readable) return string.Empty;
            var names = _info.Devices.Distinct().ToList();
            // Duplicates are removed first. For example, three distinct phones A, B and C read "A
            // and 2 more".
            string who = names.Count switch
            {
                0 => Loc.T("No phone yet"),
                1 => names[0],
                2 => Loc.F("{0} and {1}", names[0], names[1]),
                _ => Loc.F("{0} and {1} more", names[0], names.Count - 1),
            };
            return _info.LastBackupAt is DateTime at ? Loc.F("{0} · last backup {1}", who, When(at)) : who;
        }
    }

    /// <summary>
    /// Only exactly 1 gets the singular wording. N0 adds group separators, so 12345 shows as
    /// "12,345" in English.
    /// </summary>
    private string InfoCount => _info?.PhotoCount is int n
        ? n == 1 ? "1 photo or video" : Loc.F("{0:N0} photos and videos", n)
        : string.Empty;

    public string NoteText
    {
        get
        {
            // No note while the question waits. The note would describe an outcome not chosen yet.
            if (_check is null || _check.Kind == FolderKind.Problem || ShowQuestion) return string.Empty;
            if (UsesExistingBackup) return Loc.T("The Hub keeps using it as it is. Nothing is copied or moved.");

            string say = _space?.Text ?? string.Empty;
            return _check.Kind switch
            {
                FolderKind.BackupInside => Loc.F("A new folder: {0}. {1}", UseFolder, say),
                FolderKind.NewInside    => _check.Message + ". " + say,
                _                       => say
            };
        }
    }

    public string ProblemText
    {
        get
        {
            // A name problem wins over any folder problem, so the name is fixed first.
            if (!string.IsNullOrEmpty(_nameProblem)) return _nameProblem;
            if (_check?.Kind == FolderKind.Problem) return _check.Message ?? string.Empty;
            // Too little space does not block an existing backup, since the Hub copies and moves
            // nothing there.
            if (_space is { Usable: false } && !UsesExistingBackup) return _space.Text;
            return string.Empty;
        }
    }

    /// <summary>True when OK has somewhere SENSIBLE and allowed to put the photos.</summary>
    public bool IsReady =>
        string.IsNullOrEmpty(ProblemText) && UseFolder is not null && !string.IsNullOrWhiteSpace(Name);

    // ---------------------------------------------------------------------------
    // Work

    private bool _chosenByUser;
    private int _infoTicket;
    private FolderCheck? _check;
    private bool? _answer;
    private SpaceCheck? _space;
    private LibraryInfo? _info;
    private string _nameProblem = string.Empty;

    public event EventHandler? Changed;

    private void Answer(bool keep)
    {
        // Yes and No do nothing unless the question is actually being asked.
        if (_check is not { Kind: FolderKind.BackupInside }) return;
        string? target = keep ? _check.InsideBackup : _check.NewFolderIfNo;
        if (string.IsNullOrEmpty(target)) return;
        // Counts as the user's pick, so later name edits no longer replace the folder.
        SetFolder(target, byUser: true);
    }

    /// <summary>
    /// Checks the folder again, now the folder OR the name has changed - what happens must not
    /// depend on the ORDER you pick these two in.
    /// </summary>
    public void Recheck()
    {
        _nameProblem = string.IsNullOrWhiteSpace(Name) ? string.Empty : _people.NameProblem(Name, _exceptId) ?? string.Empty;

        _check = string.IsNullOrWhiteSpace(_folder) ? null
            : FolderRules.Check(_folder, Name, _people.People, _exceptId);

        // Clearing the info puts "Reading…" on screen until the read for the new folder arrives.
        _info = null;
        _infoTicket++;                 // a read still under way is for the folder before
        // The space check reads UseFolder, which depends on _check and _answer. So it must come
        // after _check is set and before anything is raised.
        RefreshSpace();
        RaiseAll();

        string? reading = _check?.Kind == FolderKind.IsBackup ? _check.UseFolder :
                          _check?.Kind == FolderKind.BackupInside ? _check.InsideBackup : null;
        if (reading is not null) _ = LoadInfoAsync(reading);
    }

    private void RefreshSpace()
    {
        // While the question is unanswered, UseFolder is null, so space is measured on the folder
        // the check proposes.
        string? place = UseFolder ?? _check?.UseFolder;
        _space = place is not null && _check?.Kind != FolderKind.Problem ? _people.CheckSpace(place) : null;
    }

    private async Task LoadInfoAsync(string folder)
    {
        // Each read takes its own ticket. Recheck bumps the counter, so a read for an earlier
        // folder finds a newer ticket when it returns and drops its result instead of overwriting
        // this one.
        int ticket = ++_infoTicket;

        // A null result becomes an unreadable info. Otherwise InfoPhones would keep saying
        // "Reading…" for a folder that will never answer.
        LibraryInfo info = await _people.ReadLibraryInfoAsync(folder) ?? new LibraryInfo { Readable = false };
        if (ticket != _infoTicket) return;
        _info = info;
        RaiseAll();

        // This is a second, slower pass that also counts photos. The quick result above is already
        // on screen while it runs. If this pass returns null, the quick result stays.
        var detailed = await _people.ReadLibraryInfoAsync(folder, count: true);
        if (ticket != _infoTicket || detailed is null) return;
        _info = detailed;
        RaiseAll();
    }

    private void RaiseAll()
    {
        foreach (var p in new[] { nameof(Check), nameof(Title), nameof(UseFolder), nameof(UsesExistingBackup), nameof(HasExistingPhones),
                 nameof(ExistingPhoneName), nameof(ShowFound), nameof(ShowQuestion), nameof(ShowNote), nameof(ShowProblem),
                 nameof(NoteIsWarning), nameof(FoundTitle), nameof(FoundFolder), nameof(FoundPhones), nameof(FoundCount), nameof(QuestionText), nameof(QuestionInfo),
                 nameof(NoteText), nameof(ProblemText), nameof(IsReady) })
            OnPropertyChanged(p);
        Changed?.Invoke(this, EventArgs.Empty);
        // Lets WPF ask the commands again whether they can run.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>'Last backup 12 May' - what a non-technical person sees, in THEIR language.</summary>
    public static string When(DateTime at)
    {
        var culture = Loc.Culture;
        var now = DateTime.Now;
        // Compares calendar days in local time, so anything from after midnight counts as today.
        if (at.Date == now.Date) return Loc.T("today");
        if (at.Date == now.Date.AddDays(-1)) return Loc.T("yesterday");
        // The date patterns are translated too, so each language can order them its own way.
        return at.ToString(at.Year == now.Year ? Loc.T("MMM d") : Loc.T("MMM d, yyyy"), culture);
    }
}
