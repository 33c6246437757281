/*
 * Builds the per-person rows of the avatar list: PersonRow holds the display state and commands,
 * and ProblemItem holds one problem under it. A caller creates a PersonRow with callbacks, then
 * calls Update repeatedly with a folder summary, the phones, the status result and the activity.
 * Update rewrites the bound properties through SetProperty, which raises change notifications, and
 * adds notifications for derived properties. Across calls it remembers when each problem key was
 * first seen, so problems without a Since date keep a stable place. A problem keyed "unavailable"
 * blanks the counts and the backup line and stops the update early.
 */
using System.Windows.Input;
using ShutterVaultHub.Commands;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.ViewModels;

/// <summary>
/// One problem shown under a person: its title, why, and the button that fixes it.
/// </summary>
public sealed class ProblemItem
{
    /// <summary>
    /// A null ActionText becomes empty, which together with HasAction hides the button.
    /// </summary>
    public ProblemItem(ProfileProblem p, string sinceText, ICommand? action)
    {
        Title = p.Title;
        Description = p.Description;
        SinceText = sinceText;
        ActionText = p.ActionText ?? string.Empty;
        ActionCommand = action;
    }

    public string Title { get; }
    public string Description { get; }
    public string SinceText { get; }
    public string ActionText { get; }
    /// <summary>
    /// The button needs both a command and a label, so a problem whose action name maps to no
    /// command shows no button even if it has text.
    /// </summary>
    public bool HasAction => ActionCommand is not null && ActionText.Length > 0;
    public bool HasSince => SinceText.Length > 0;
    public ICommand? ActionCommand { get; }
}

/// <summary>
/// A person as a row in the avatar list: a name, the state the dot on their avatar shows, and the problems
/// to fix before their phones can go further.
/// </summary>
public sealed class PersonRow : BaseViewModel
{
    private readonly Action openFolder;
    private readonly Action addPhone;
    /// <summary>
    /// Maps a problem key to the `now` of the first Update that reported it. The entry is dropped
    /// once the key stops appearing, so a problem that returns later gets a fresh time.
    /// </summary>
    private readonly Dictionary<string, DateTime> firstSeen = new();
    /// <summary>
    /// listNoteRead and activityRead only ever go from false to true.
    /// </summary>
    private bool isSelected, listNoteRead, hasPhones, noPhonesYet, unavailable, showProblems,
        activityRead;

    public PersonRow(string id, Action select, Action addPhone, Action openGallery, Action openFolder,
        Action rename, Action remove, Action? clearActivity = null, Action? moveUp = null, Action? moveDown = null)
    {
        Id = id;
        this.openFolder = openFolder;
        this.addPhone = addPhone;
        SelectCommand = new RelayCommand(select);
        AddPhoneCommand = new RelayCommand(addPhone);
        OpenGalleryCommand = new RelayCommand(openGallery);
        OpenFolderCommand = new RelayCommand(openFolder);
        RenameCommand = new RelayCommand(rename);
        RemoveCommand = new RelayCommand(remove);
        // Missing optional callbacks become no-op actions, so these commands always exist and can
        // execute, but do nothing.
        ClearActivityCommand = new RelayCommand(clearActivity ?? (() => { }));
        MoveUpCommand = new RelayCommand(moveUp ?? (() => { }));
        MoveDownCommand = new RelayCommand(moveDown ?? (() => { }));
        ToggleProblemsCommand = new RelayCommand(() => ShowProblems = !ShowProblems);
    }

    public string Id { get; }

    private string name = String.Empty;
    public string Name
    {
        get => name;
        // Initial and Headline are computed from Name, so they must be re-announced whenever Name
        // changes.
        set { if (SetProperty(ref name, value)) { OnPropertyChanged(nameof(Initial)); OnPropertyChanged(nameof(Headline)); } }
    }

    /// <summary>
    /// For example, "  anna" gives "A", and a null or blank name gives "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Name)
        ? "?"
        : char.ToUpperInvariant(Name.Trim()[0]).ToString();

    private static readonly string[] AvatarColors = ["#3FD5E9", "#7DEFC4", "#FFB46B", "#9DB8FF", "#F49AC1"];

    // Stable per person (never random): derived from the id.
    public string AvatarColor
    {
        get
        {
            var h = 0;
            // Each character is XORed in and multiplied by 16777619; overflow wraps in the default
            // unchecked context. The mask keeps h non-negative so the modulo gives a valid index.
            // For Id "a": 97 × 16777619 = 1627429043, which mod 5 is 3, the fourth color. An empty
            // Id gets the first.
            foreach (var c in Id) h = (h ^ c) * 16777619 & 0x7fffffff;
            return AvatarColors[h % AvatarColors.Length];
        }
    }

    private string folder = String.Empty;
    public string Folder { get => folder; set => SetProperty(ref folder, value); }

    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }

    private string line = String.Empty;
    public string Line { get => line; private set => SetProperty(ref line, value); }

    private IReadOnlyList<string> names = Array.Empty<string>();
    public IReadOnlyList<string> Names { get => names; private set => SetProperty(ref names, value); }

    private string lineSuffix = string.Empty;
    public string LineSuffix { get => lineSuffix; private set => SetProperty(ref lineSuffix, value); }
    /// <summary>
    /// Shows the checking text until the first Update runs.
    /// </summary>
    public string ListNote => listNoteRead ? String.Empty : ActivityEmpty.Checking;

    private string phonesHeading = Loc.T("PHONES");
    public string PhonesHeading { get => phonesHeading; private set => SetProperty(ref phonesHeading, value); }

    /// <summary>
    /// Dashes stay until an Update arrives with a known summary and the folder is available.
    /// </summary>
    private string countText = "—";
    public string CountText { get => countText; private set => SetProperty(ref countText, value); }

    private string bytesText = "—";
    public string BytesText { get => bytesText; private set => SetProperty(ref bytesText, value); }

    private string freeText = string.Empty;
    public string FreeText { get => freeText; private set => SetProperty(ref freeText, value); }

    private string phoneNames = string.Empty;
    public string PhoneNames { get => phoneNames; private set => SetProperty(ref phoneNames, value); }

    public bool HasPhones { get => hasPhones; private set => SetProperty(ref hasPhones, value); }
    public bool NoPhonesYet { get => noPhonesYet; private set => SetProperty(ref noPhonesYet, value); }

    /// <summary>The folder could not be read, so the counts beside it are not the numbers.</summary>
    public bool Unavailable { get => unavailable; private set => SetProperty(ref unavailable, value); }

    public string Headline => Name;

    private IReadOnlyList<ProblemItem> problems = Array.Empty<ProblemItem>();
    public IReadOnlyList<ProblemItem> Problems
    {
        get => problems;
        // Emptying the list also closes the flyout, so it cannot stay open over nothing.
        private set { if (SetProperty(ref problems, value)) { OnPropertyChanged(nameof(HasProblems)); OnPropertyChanged(nameof(ProblemLabel)); if (problems.Count == 0) ShowProblems = false; } }
    }

    public bool HasProblems => problems.Count > 0;
    /// <summary>
    /// With one problem this shows its title, as "Title ▾". With three it shows the formatted "3
    /// problems ▾".
    /// </summary>
    public string ProblemLabel =>
        problems.Count == 1 ? problems[0].Title + " ▾" : Loc.F("{0} problems ▾", problems.Count);

    /// <summary>The issues flyout is open.</summary>
    public bool ShowProblems
    {
        get => showProblems;
        set => SetProperty(ref showProblems, value);
    }

    private string stateText = string.Empty;
    public string StateText
    {
        get => stateText;
        private set { if (SetProperty(ref stateText, value)) OnPropertyChanged(nameof(HasState)); }
    }

    /// <summary>Whether there is a state sentence to show.</summary>
    public bool HasState => stateText.Length > 0;

    /// <summary>The kind of <see cref="StateText"/>, as a style name: "plain" by default.</summary>
    private string stateKind = "plain";
    public string StateKind { get => stateKind; private set => SetProperty(ref stateKind, value); }

    /// <summary>What came in last for this person.</summary>
    public IReadOnlyList<ActivityRow> ActivityRows
    {
        get => activity;
        private set { if (SetProperty(ref activity, value)) OnPropertyChanged(nameof(HasActivity)); }
    }
    private IReadOnlyList<ActivityRow> activity = Array.Empty<ActivityRow>();
    public bool HasActivity => activity.Count > 0;

    /// <summary>What to say where there is nothing in <see cref="ActivityRows"/>: it isn't known yet
    /// (<see cref="activityRead"/> still false), or there genuinely has been nothing.</summary>
    public string ActivityEmptyText => ActivityEmpty.Text(activityRead);

    public ICommand SelectCommand { get; }
    public ICommand AddPhoneCommand { get; }
    public ICommand OpenGalleryCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ClearActivityCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand ToggleProblemsCommand { get; }

    /// <summary>
    /// activityRead is left as it is.
    /// </summary>
    public void ClearActivity() => ActivityRows = Array.Empty<ActivityRow>();

    /// <summary>
    /// Refreshes this person from a profile folder and its phones. Nobody writes to the folder from here.
    /// </summary>
    public void Update(LibrarySummary summary, List<PairedPhone>? phones, ProfileStatusResult status, List<ActivityRow>? activity, String free, DateTime now)
    {
        // A null free-space text becomes empty.
        FreeText = free ?? String.Empty;
        // A null list keeps the previous rows. The empty-text notification fires only on the first
        // non-null list, when activityRead flips.
        if (activity is not null)
        {
            ActivityRows = activity;
            if (!activityRead) { activityRead = true; OnPropertyChanged(nameof(ActivityEmptyText)); }
        }
        var items = new List<ProblemItem>();
        foreach (var p in status.Problems)
        {
            if (!firstSeen.ContainsKey(p.Key)) firstSeen[p.Key] = now;
            // Only "open-folder" and "show-code" get a command. These reuse the constructor's
            // callbacks, and any other action gets none.
            var action = p.Action switch
            {
                "open-folder" => new RelayCommand(openFolder),
                "show-code" => new RelayCommand(addPhone),
                _ => null,
            };
            items.Add(new ProblemItem(
                p,
                p.Since is { } since ? Loc.F("since {0}", ProfileStatus.Day(since, now)) : String.Empty,
                action));
        }
        // ToList snapshots the stale keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var gone in firstSeen.Keys.Except(status.Problems.Select(p => p.Key)).ToList())
            firstSeen.Remove(gone);
        // Zip pairs each problem with the item built from it at the same position. Each pair is
        // sorted by its Since date, or else its first-seen time. OrderBy is stable, so ties keep
        // the status order. For example, a problem dated yesterday comes before one with no date
        // that was first seen today.
        Problems = status.Problems
            .Zip(items, (p, item) => (At: p.Since ?? firstSeen[p.Key], item))
            .OrderBy(x => x.At)
            .Select(x => x.item)
            .ToList();
        StateText = status.StateText;
        StateKind = status.StateKind;
        // Any problem keyed "unavailable" marks the folder as unreadable.
        var ok = status.Problems.All(p => p.Key != "unavailable");
        Unavailable = !ok;
        if (!listNoteRead)
        {
            listNoteRead = true;
            OnPropertyChanged(nameof(ListNote));
        }

        // Returns before the phone fields, so HasPhones, PhoneNames and PhonesHeading keep their
        // earlier values. FreeText and the problems are already updated.
        if (!ok)
        {
            Line = string.Empty;
            Names = Array.Empty<string>();
            LineSuffix = string.Empty;
            CountText = "—";
            BytesText = "—";
            return;
        }

        // When the summary is not known, the earlier counts stay.
        if (summary.IsKnown)
        {
            CountText = summary.MediaCount.ToString("N0");
            BytesText = summary.TotalBytesText;
        }

        // Null phones leave every phone field as it was. An empty list shows the no-phones state.
        if (phones is not null)
        {
            // Names are de-duplicated, so two phones with the same name count once in the heading
            // and the list.
            var names = ProfilePhones.InOrderAdded(phones).Select(p => p.Name).Distinct().ToList();
            HasPhones = names.Count > 0;
            NoPhonesYet = names.Count == 0;
            PhoneNames = string.Join("\n", names);
            PhonesHeading = names.Count > 1
                ? Loc.F("PHONES · {0}", names.Count)
                : Loc.T("PHONES");
            Names = names;
            // After filtering, an empty sequence of nullable dates makes Max return null instead
            // of throwing.
            var latest = phones.Select(p => p.LastBackupAt).Where(d => d.HasValue).Max();
            // No suffix when there are no phones, when the state sentence already tells the last
            // backup, or when no phone has a backup date.
            var suffix = names.Count == 0 || status.StateIsLastBackup || latest is null
                ? string.Empty
                : Loc.F("last backup {0}", ProfileStatus.Day(latest.Value, now));
            LineSuffix = suffix.Length == 0 ? string.Empty : " · " + suffix;
            // With the untranslated format, a suffix "last backup X" gives LineSuffix " · last
            // backup X" and Line "Last backup X".
            Line = suffix.Length == 0 ? string.Empty : char.ToUpperInvariant(suffix[0]) + suffix[1..];
        }
    }
}
