/*
 * Runs the main window of a hub that manages a local backup service: it polls service status every
 * five seconds, keeps a trimmed log view and turns library summaries, paired phones, recent
 * backups and damaged-file counts into bound properties and activity rows. There are two modes. In
 * the legacy mode one service is reached through the settings. When profiles exist, each profile
 * (own folder, port and key) is read in parallel and the results are merged. Service events are
 * applied on the UI dispatcher, and confirmations go through an in-window overlay that holds a
 * pending action until Yes or No. Summaries are re-read at most every 30 seconds unless
 * _summaryFetchedAt is reset to DateTime.MinValue, which many actions do to force a fresh read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ShutterVaultHub.Commands;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Forms = System.Windows.Forms;

namespace ShutterVaultHub.ViewModels
{
    /// <summary>
    /// Bindable state and commands for the main window. Most bound values are recomputed from
    /// injected services on the status timer, and every service event handler marshals its work
    /// onto the dispatcher before touching observable collections.
    /// </summary>
    public class MainWindowViewModel : BaseViewModel
    {
        private readonly ILogger<MainWindowViewModel> _logger;
        private readonly IProcessManagerService _processManager;
        private readonly IServerStatusService _statusService;
        private readonly IFirewallService _firewallService;
        private readonly IConfigurationService _configService;
        private readonly ITrayService _trayService;
        private readonly IScheduleService _scheduleService;
        /// <summary>
        /// Ticks every five seconds on the dispatcher thread and calls RefreshStatusAsync. Dispose
        /// stops it.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        
        private ServerInfo _serverInfo = new();
        private string _logOutput = string.Empty;
        private bool _isLoading;
        private AppSettings _settings = new();
        private bool _isWithinSchedule;
        /// <summary>
        /// Placeholder until the constructor copies the schedule service's NextEventText into it.
        /// </summary>
        private string _scheduleStatusText = Loc.T("Schedule disabled");
        private string _storageLocation = string.Empty;
        private string _storageFreeText = string.Empty;
        private string _storageTotalText = string.Empty;
        private double _storageFreePercent;
        private bool _storageAvailable;
        private bool _storageLow;
        /// <summary>
        /// Recent backup runs that RebuildActivity filters, folds and shows. In profiles mode the
        /// runs of all profiles are merged here, each tagged with its profile id and name.
        /// </summary>
        private List<BackupRun> _backups = new();
        /// <summary>
        /// Null means there is nothing to show; SetPreviewPreparation replaces it and raises the
        /// three properties that depend on it.
        /// </summary>
        private PreviewPreparation? _previewPreparation;
        private string _galleryUrl = string.Empty;

        /// <summary>
        /// Starts as Unknown, so StatusHeadline and NeedsPairing show no pairing prompt before the
        /// first successful read.
        /// </summary>
        private LibrarySummary _summary = LibrarySummary.Unknown;
        /// <summary>
        /// Time of the last summary read. DateTime.MinValue makes the next
        /// RefreshSummaryIfStaleAsync fetch at once, and many actions set it back to MinValue for
        /// that reason.
        /// </summary>
        private DateTime _summaryFetchedAt = DateTime.MinValue;
        private readonly IStartupService _startupService;
        /// <summary>
        /// Built once. Entry 0 is Automatic, and ApplyLanguage renames it in place so a bound list
        /// keeps the same instances.
        /// </summary>
        private readonly List<Localization.LanguageChoice> _languageChoices = MakeLanguageChoices();
        public ObservableCollection<PhoneRow> Phones { get; } = new();
        private bool _hasPhones;
        /// <summary>
        /// Upper bound on lines kept in LogOutput when session logs are appended in
        /// RefreshStatusAsync.
        /// </summary>
        private const int LogViewMaxLines = 300;
        private bool _confirmVisible;
        private string _confirmTitle = string.Empty;
        private string _confirmBody = string.Empty;
        private string _confirmButton = "OK";
        /// <summary>
        /// Pending action of the confirm overlay. It is set by ShowConfirm and cleared by both Yes
        /// and No, so an action runs at most once.
        /// </summary>
        private Action? _confirmAction;

        /// <summary>
        /// True only while the overlay is used as a text prompt by ShowPrompt.
        /// </summary>
        private bool _confirmHasInput;
        private string _confirmInput = string.Empty;
        private string _activityText = string.Empty;
        private bool _noticeIsWarning;
        private string _noticeText = "";
        /// <summary>
        /// Created lazily by the first success notice and reused afterwards; warnings stop it so
        /// they stay visible.
        /// </summary>
        private DispatcherTimer? _noticeTimer;
        private ICommand? _closeNotice;
        private string _damagedNotice = "";
        private IReadOnlyList<ActivityRow> _activityRows = Array.Empty<ActivityRow>();
        /// <summary>
        /// Becomes true the first time a backup list arrives, even an empty one, so
        /// ActivityEmptyText can tell "not read yet" from "nothing happened".
        /// </summary>
        private bool _backupsRead;
        /// <summary>
        /// Folder key per profile id. Null results are stored too but never served from the cache,
        /// and RefreshPeopleAsync removes the keys of profiles whose Hub gave no summary so they
        /// are read again.
        /// </summary>
        private readonly Dictionary<string, string> _keys = new();
        public ObservableCollection<PersonRow> PeopleRows { get; } = new();
        private readonly IPeopleService _people;
        /// <summary>
        /// Last non-null phone list per profile id. ProfilePhones.Shown gets it alongside the fresh
        /// reads, and entries of profiles that no longer exist are dropped after each read.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<PairedPhone>> _phonesLastRead = new();
        /// <summary>
        /// Passed to ProfilePhones.CarryNamesAsync as its failedAt map on every people refresh, so
        /// its contents persist between refreshes.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _nameCarryFailedAt = new();
        /// <summary>
        /// Id of the profile whose page is open; null means the profiles overview page.
        /// </summary>
        private string? _selectedId;
        /// <summary>
        /// Set while the first-profile dialog is open so a second call cannot open another one.
        /// </summary>
        private bool _askingFirst;

        public ServerInfo ServerInfo
        {
            get => _serverInfo;
            // CanEditNetwork is derived from ServerInfo.Status, so it is raised only when
            // SetProperty reports an actual change.
            set { if (SetProperty(ref _serverInfo, value)) { OnPropertyChanged(nameof(CanEditNetwork)); } }
        }

        public string LogOutput
        {
            get => _logOutput;
            set => SetProperty(ref _logOutput, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public AppSettings Settings
        {
            get => _settings;
            set => SetProperty(ref _settings, value);
        }

        /// <summary>
        /// Network settings are editable only while the service is neither Online nor Starting. The
        /// start, stop and restart paths raise this again when they finish.
        /// </summary>
        public bool CanEditNetwork =>
            ServerInfo.Status != ServerStatus.Online &&
            ServerInfo.Status != ServerStatus.Starting;

        public string ScheduleStatusText
        {
            get => _scheduleStatusText;
            private set => SetProperty(ref _scheduleStatusText, value);
        }

        public bool IsWithinSchedule
        {
            get => _isWithinSchedule;
            private set => SetProperty(ref _isWithinSchedule, value);
        }

        public string StorageLocation
        {
            get => _storageLocation;
            private set => SetProperty(ref _storageLocation, value);
        }

        public string StorageFreeText
        {
            get => _storageFreeText;
            private set => SetProperty(ref _storageFreeText, value);
        }

        public string StorageTotalText
        {
            get => _storageTotalText;
            private set => SetProperty(ref _storageTotalText, value);
        }

        public double StorageFreePercent
        {
            get => _storageFreePercent;
            private set => SetProperty(ref _storageFreePercent, value);
        }

        public bool StorageAvailable
        {
            get => _storageAvailable;
            private set => SetProperty(ref _storageAvailable, value);
        }

        public bool StorageLow
        {
            get => _storageLow;
            private set => SetProperty(ref _storageLow, value);
        }

        public string GalleryUrl
        {
            get => _galleryUrl;
            private set => SetProperty(ref _galleryUrl, value);
        }

        private void UpdateGalleryUrl()
        {
            try
            {
                var host = _configService.GetConnectHost();
                // The "is > 0" pattern is false both for null Settings and for port 0, so either
                // case falls back to the configuration service's port.
                var port = Settings?.Port is > 0 ? Settings!.Port : _configService.GetPort();
                var token = Settings?.ApiToken;
                // A null or blank token yields no query string at all rather than an empty token
                // parameter.
                var query = string.IsNullOrWhiteSpace(token) ? string.Empty : $"?token={Uri.EscapeDataString(token!)}";
                GalleryUrl = $"http://{host}:{port}/gallery{query}";
            }
            catch
            {
                // keep last good value
            }
        }

        public ICommand StartServerCommand { get; }
        public ICommand StopServerCommand { get; }
        public ICommand RestartServerCommand { get; }
        public ICommand OpenDashboardCommand { get; }
        public ICommand OpenLogsCommand { get; }
        public ICommand OpenStorageFolderCommand { get; }
        public ICommand RefreshStatusCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand InstallPM2Command { get; }
        public ICommand OpenFirewallPortCommand { get; }
        public ICommand BrowseUploadDirectoryCommand { get; }
        public ICommand GenerateApiTokenCommand { get; }
        public ICommand BrowseServerScriptCommand { get; }
        public ICommand ClearLogsCommand { get; }
        public ICommand CopyLogsCommand { get; }
        public ICommand ApplyScheduleNowCommand { get; }
        public ICommand ShowPairingQrCommand { get; }
        public ICommand CopyActivityCommand { get; }
        public UpdatesViewModel Updates { get; }

        public MainWindowViewModel(
            ILogger<MainWindowViewModel> logger,
            IProcessManagerService processManager,
            IServerStatusService statusService,
            IFirewallService firewallService,
            IConfigurationService configService,
            ITrayService trayService,
            IScheduleService scheduleService,
            IStartupService startupService,
            IPeopleService people,
            IUpdateService updates)
        {
            // The delegates read and save settings through the configuration service at call time,
            // so the updates view model always sees the current settings object.
            Updates = new UpdatesViewModel(updates, () => configService.GetSettings(), s => configService.SaveSettingsAsync(s));
            _startupService = startupService;
            _people = people;
            // Any change to the profile list rebuilds the rows and forces the next summary read
            // through OnPeopleChanged.
            _people.PeopleChanged += (_, _) => OnPeopleChanged();
            _logger = logger;
            _processManager = processManager;
            _statusService = statusService;
            _firewallService = firewallService;
            _configService = configService;
            _trayService = trayService;
            _scheduleService = scheduleService;

            // Start, stop and restart are disabled while IsLoading is true. The OnPropertyChanged
            // override makes WPF re-query CanExecute whenever IsLoading changes.
            StartServerCommand = new RelayCommand(async () => await StartServerAsync(), () => !IsLoading);
            StopServerCommand = new RelayCommand(async () => await StopServerAsync(), () => !IsLoading);
            RestartServerCommand = new RelayCommand(async () => await RestartServerAsync(), () => !IsLoading);
            OpenDashboardCommand = new RelayCommand(async () => await OpenDashboardAsync());
            CopyActivityCommand = new RelayCommand(CopyActivity);
            OpenLogsCommand = new RelayCommand(async () => await OpenLogsAsync());
            OpenStorageFolderCommand = new RelayCommand(OpenStorageFolder);
            RefreshStatusCommand = new RelayCommand(async () => await RefreshStatusAsync());
            SaveSettingsCommand = new RelayCommand(async () => await SaveSettingsAsync());
            InstallPM2Command = new RelayCommand(async () => await InstallPM2Async());
            OpenFirewallPortCommand = new RelayCommand(async () => await OpenFirewallPortAsync());
            BrowseUploadDirectoryCommand = new RelayCommand(BrowseUploadDirectory);
            GenerateApiTokenCommand = new RelayCommand(GenerateApiToken);
            BrowseServerScriptCommand = new RelayCommand(BrowseServerScript);
            ClearLogsCommand = new RelayCommand(ClearLogsView);
            CopyLogsCommand = new RelayCommand(async () => await CopyLogsToClipboardAsync());
            ApplyScheduleNowCommand = new RelayCommand(async () => await ApplyScheduleNowAsync());
            ShowPairingQrCommand = new RelayCommand(ShowPairingQr);
            // Runs before Settings is loaded; it only needs _people, which is assigned above.
            InitPeopleCommands();

            // Settings must be loaded before RefreshStorageInfo and UpdateGalleryUrl, since both
            // read it.
            Settings = _configService.GetSettings();
            RefreshStorageInfo();
            UpdateGalleryUrl();
            _configService.SettingsChanged += OnSettingsChanged;
            // The handler is subscribed before the current values are copied, so a change raised
            // between the two steps is not lost.
            _scheduleService.ScheduleStateChanged += OnScheduleStateChanged;
            ScheduleStatusText = _scheduleService.NextEventText;
            IsWithinSchedule = _scheduleService.IsWithinSchedule;

            // The timer is created here and never replaced, which lets Dispose stop it through the
            // readonly field.
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _statusTimer.Tick += async (s, e) => await RefreshStatusAsync();
            _statusTimer.Start();

            // Both calls are fire-and-forget; each catches and logs its own exceptions, so an
            // unobserved fault does not escape.
            _ = RefreshStatusAsync();
            _ = CheckPrerequisitesAsync();
            _processManager.BeginLogSession();
        }

        public string ActivityText
        {
            get => _activityText;
            private set => SetProperty(ref _activityText, value);
        }

        public IReadOnlyList<ActivityRow> ActivityRows
        {
            get => _activityRows;
            private set { if (SetProperty(ref _activityRows, value)) OnPropertyChanged(nameof(HasActivity)); }
        }
        /// <summary>
        /// Derived from the field, so the ActivityRows setter raises it whenever the list instance
        /// changes.
        /// </summary>
        public bool HasActivity => _activityRows.Count > 0;

        /// <summary>
        /// The empty-list wording depends on whether a backup list has ever been read.
        /// </summary>
        public string ActivityEmptyText => ActivityEmpty.Text(_backupsRead);

        /// <summary>
        /// Counts as loaded once the Hub has answered at all, even with an empty
        /// list.
        /// </summary>
        private void MarkBackupsRead()
        {
            // Only the first call raises ActivityEmptyText; later calls return at once.
            if (_backupsRead) return;
            _backupsRead = true;
            OnPropertyChanged(nameof(ActivityEmptyText));
        }


        // Every activity list is newest-first.
        private void RebuildActivity()
        {
            // A single timestamp is used for every row, so "Today" and "Yesterday" are judged
            // against the same moment throughout one rebuild.
            var now = DateTime.Now;
            // Pipeline: keep runs worth listing, drop runs that ended at or before the clear time,
            // pass the rest to the fold newest first, project each folded item to a sort key, text
            // and row, sort again, and keep at most 100. Example: 250 listable runs folded into
            // 120 items yield the 100 newest.
            var fold = BackupActivityFold.Fold(_backups.Where(IsWorthAListing)
                               .Where(b => b.EndedAt > (ClearedFor(b.ProfileId) ?? DateTime.MinValue))
                               .OrderByDescending(b => b.EndedAt))
                               .Select(f => (f.Latest.EndedAt,
                                             (ShowActivityProfile && f.Latest.ProfileName.Length > 0 ? f.Latest.ProfileName + "  ·  " : "") + DescribeFolded(f, now),
                                             RowFor(f, now)))
                               .OrderByDescending(e => e.EndedAt)
                               .Take(100)
                               .ToList();

            // Rows and the plain-text copy come from the same list, so CopyActivity puts exactly
            // what is listed on the clipboard.
            ActivityRows = fold.Select(e => e.Item3).ToList();
            // Each text line is "When · description", with the optional profile prefix inside the
            // description part.
            ActivityText = string.Join(Environment.NewLine,
                                       fold.Select(e => FormatWhen(e.EndedAt, now) + "  ·  " + e.Item2));
        }

        /// <summary>
        /// Wraps a single run as a folded item of count 1 ending at its own time, for per-profile
        /// lists that are not folded.
        /// </summary>
        private static ActivityRow RowFor(BackupRun b, DateTime now) => RowFor(new FoldedRun(b, 1, b.EndedAt), now);

        /// <summary>
        /// Only the latest run in a folded item is described; the fold count does not change the
        /// text.
        /// </summary>
        private static string DescribeFolded(FoldedRun f, DateTime now) => DescribeBackup(f.Latest);

        /// <summary>
        /// Builds one activity row from the latest run of a folded item. Copied is photos plus
        /// videos in the current culture's grouping, for example 3 photos and 1200 videos give
        /// "1,203". Skipped runs show an empty count, and Left appears only for non-skipped
        /// reports.
        /// </summary>
        public static ActivityRow RowFor(FoldedRun f, DateTime now)
        {
            var b = f.Latest;
            var (status, kind) = ShortStatus(b);
            var skipped = b.Outcome == "skipped";
            return new ActivityRow
            {
                When = FormatWhen(b.EndedAt, now),
                Phone = b.PhoneName,
                Profile = b.ProfileName,
                Copied = skipped ? "" : (b.Photos + b.Videos).ToString("N0"),
                Left = b.IsReport && !skipped ? b.StillPending.ToString("N0") : "",
                Status = status,
                StatusKind = kind,
                Detail = DescribeFolded(f, now),
            };
        }

        /// <summary>
        /// Status text and its style kind both come from BackupActivityStatus, so the row and the
        /// filter below use the same rules.
        /// </summary>
        private static (string Status, string Kind) ShortStatus(BackupRun b)
            => BackupActivityStatus.For(b.IsReport, b.Outcome, b.Detail, b.Failed);

        /// <summary>
        /// Filter used by both the merged activity list and the per-profile lists; it also gets the
        /// total item count of the run.
        /// </summary>
        static bool IsWorthAListing(BackupRun b)
            => BackupActivityStatus.ShouldList(b.IsReport, b.Outcome, b.Detail, b.Failed, b.Photos + b.Videos);

        /// <summary>
        /// Picks the singular form only for exactly 1. For example, 0 gives "0" plus the plural
        /// word, and 2500 gives "2,500" plus the plural word in an N0 culture.
        /// </summary>
        private static string Count(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n:N0} {many}";

        private static string DescribeBackup(BackupRun b) => BackupActivityText.Describe(b);

        /// <summary>
        /// Same calendar day gives "Today, time", the day before gives "Yesterday, time", and
        /// otherwise a month-day pattern followed by the time, with the year added only when it
        /// differs from now's year. Times use Loc.Culture's short time pattern.
        /// </summary>
        private static string FormatWhen(DateTime at, DateTime now)
        {
            var culture = Localization.Loc.Culture;
            var time = at.ToString("t", culture);
            if (at.Date == now.Date) return Loc.F("Today, {0}", time);
            if (at.Date == now.Date.AddDays(-1)) return Loc.F("Yesterday, {0}", time);
            return at.ToString(at.Year == now.Year ? Loc.T("MMM d") : Loc.T("MMM d, yyyy"), culture) + ", " + time;
        }

        /// <summary>
        /// Changes to IsLoading make WPF re-evaluate every command's CanExecute, which is what
        /// enables the start, stop and restart buttons again.
        /// </summary>
        protected override void OnPropertyChanged(string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(IsLoading))
                CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Result of reading one profile. Target is null when no folder key was found; then the
        /// lists and reports are null and the summary is Unknown. Free and Total are null when the
        /// drive is not ready or cannot be queried.
        /// </summary>
        private sealed record PersonState(PersonSettings Person, HubTarget? Target, LibrarySummary Summary, List<PairedPhone>? Phones, List<BackupRun>? Backups, DamagedCopies? Damaged, PreviewPreparation? Preview, long? Free, long? Total);

        /// <summary>
        /// Reads every profile in parallel, refreshes the phone cache, carries phone names across
        /// profiles, then applies all results in one pass on the dispatcher. Last it drops cached
        /// keys of profiles whose Hub did not answer.
        /// </summary>
        private async Task RefreshPeopleAsync()
        {
            // The profile list is copied before the reads start, so a change during the reads does
            // not alter this pass.
            var states = await Task.WhenAll(_people.People.ToList().Select(ReadPersonAsync));
            // Maps each profile id to its freshly read phones, which is null when the read failed.
            // Profile ids must be unique or ToDictionary throws.
            var everPaired = states.ToDictionary(s => s.Person.Id, s => s.Phones);
            // Only successful reads replace the cached list, so a profile that fails this time
            // keeps its previous phones.
            foreach (var s in states) if (s.Phones is not null) _phonesLastRead[s.Person.Id] = s.Phones;
            // The key list is copied before removal so the dictionary is not modified while it is
            // enumerated; only ids of removed profiles are dropped.
            foreach (var id in _phonesLastRead.Keys.Where(id => !everPaired.ContainsKey(id)).ToList()) _phonesLastRead.TryRemove(id, out _);
            var shownPhones = ProfilePhones.Shown(everPaired, _phonesLastRead);
            // The rename callback resolves the profile's Hub target from this pass's states and
            // returns false when that profile has no key.
            await ProfilePhones.CarryNamesAsync(everPaired, shownPhones,
                rename: (profile, phoneId, name) =>
                {
                    var target = states.First(s => s.Person.Id == profile).Target;
                    return target is null ? Task.FromResult(false) : _statusService.RenamePhoneAsync(phoneId, name, target);
                },
                failedAt: _nameCarryFailedAt, now: DateTime.Now);

            // Runs on the UI thread because it mutates ObservableCollections and raises many bound
            // properties.
            void Apply()
            {
                // Every profile's summary and its paired phones, added together.
                // A profile whose Hub could not be reached contributes nothing,
                // which is honest: its numbers are unknown right now.
                var known = states.Where(s => s.Summary.IsKnown).ToList();
                // Example: profile A known with 100 items and 2 paired phones, B unreachable, C
                // known with 50 items and a paired count of -1. The sum has 150 items and a paired
                // count of -1, because one unknown paired count makes the total unknown.
                if (known.Count > 0)
                {
                    Summary = new LibrarySummary
                    {
                        IsKnown = true,
                        MediaCount = known.Sum(s => s.Summary.MediaCount),
                        TotalBytes = known.Sum(s => s.Summary.TotalBytes),
                        DeviceCount = known.Sum(s => s.Summary.DeviceCount),
                        // A combined unknown must be -1, not 0 — otherwise a bootstrap
                        // where one profile's Hub is unreachable reads as "no phone
                        // paired" and can show the first-phone setup over a healthy library.
                        PairedDeviceCount = known.Any(s => s.Summary.PairedDeviceCount < 0)
                            ? -1
                            : known.Sum(s => s.Summary.PairedDeviceCount),
                    };
                }
                else if (!Summary.IsKnown)
                {
                    // Reached only when no profile answered and the current summary is already
                    // unknown; a previously known summary is kept as it was.
                    Summary = LibrarySummary.Unknown;
                }

                // Preparation is merged across profiles: remaining counts add up and either flag
                // is set if any profile sets it. Example: 40 and 15 remaining, one automatic, give
                // 55 remaining, automatic.
                var preparing = states.Select(s => s.Preview).Where(p => p is not null).ToList();
                SetPreviewPreparation(preparing.Count == 0 ? null : new PreviewPreparation(
                    preparing.Sum(p => p!.Remaining), preparing.Any(p => p!.Automatic), preparing.Any(p => p!.DiskFull)));

                // One list: every phone paired with any profile here, newest
                // first, each line saying what it backs up.
                if (states.Any(s => s.Phones is not null))
                {
                    // The phone list is rebuilt only when at least one profile returned phones; if
                    // every phone read failed, the previous list stays on screen.
                    Phones.Clear();
                    foreach (var s in states)
                    {
                        // Uses the shown list, which can come from the cache when this pass's read
                        // failed. Profiles without a key are skipped because their row actions
                        // need a target.
                        var phones = shownPhones[s.Person.Id];
                        if (phones is null || s.Target is null) continue;
                        var target = s.Target;
                        // Newest first by last seen, then by creation time; phones with neither
                        // sort last.
                        foreach (var p in phones.OrderByDescending(x => x.LastSeenAt ?? x.CreatedAt ?? DateTime.MinValue))
                        {
                            // Each row captures its phone and that profile's target, so remove and
                            // rename go to the Hub the phone belongs to.
                            Phones.Add(new PhoneRow(p,
                                DescribePhoneBackup(p),
                                DescribePhone(p, s.Person.Name),
                                () => ConfirmRemovePhone(p, target),
                                () => PromptRenamePhone(p, target)));
                        }
                    }
                    HasPhones = Phones.Count > 0;
                }

                // Activity from every profile, newest first.
                var now = DateTime.Now;
                // Per-profile activity takes up to 60 runs, uses the same filter and clear cut as
                // the merged list, and is not folded. A profile whose backups could not be read
                // maps to null.
                var activity = states.ToDictionary(s => s.Person.Id, s =>
                {
                    var cut = ClearedFor(s.Person.Id) ?? DateTime.MinValue;
                    return s.Backups?.Where(IsWorthAListing).Where(b => b.EndedAt > cut).OrderByDescending(b => b.EndedAt)
                        .Take(60).Select(f => RowFor(f, now)).ToList();
                });
                // A profile counts as available when it has a key and either its summary or its
                // phone list was read.
                var statuses = states.ToDictionary(s => s.Person.Id, s => ProfileStatus.Compute(new ProfileStatusInput
                {
                    Name = s.Person.Name,
                    Folder = s.Person.Folder,
                    Online = IsOnline,
                    Available = s.Target is not null && (s.Summary.IsKnown || s.Phones is not null),
                    Phones = shownPhones[s.Person.Id],
                    EverPaired = s.Phones,
                    Runs = s.Backups,
                    DriveFreeBytes = s.Free,
                    DriveTotalBytes = s.Total,
                    Damaged = s.Damaged,
                    Now = now,
                }));
                // The merged backup list is replaced only when at least one profile answered. Each
                // run is tagged in place with its profile id and name so RebuildActivity can
                // prefix names.
                if (states.Any(s => s.Backups is not null))
                {
                    _backups = states.Where(s => s.Backups is not null)
                        .SelectMany(s => s.Backups!.Select(b => { b.ProfileId = s.Person.Id; b.ProfileName = s.Person.Name; return b; })).ToList();
                    MarkBackupsRead();
                }
                // The damaged notice is updated only when some profile reported; otherwise the
                // previous text stays.
                var damagedStates = states.Select(s => s.Damaged).Where(d => d is not null).ToList();
                if (damagedStates.Count > 0)
                {
                    DamagedNotice = DamagedText(damagedStates.Sum(d => d!.Waiting), damagedStates.Sum(d => d!.Gone));
                }
                // Runs after _backups and the damaged notice are updated, so the merged list
                // reflects this pass.
                RebuildActivity();

                foreach (var s in states)
                {
                    // Rows are matched by id; a profile without a row yet is skipped and picked up
                    // on a later pass.
                    var row = PeopleRows.FirstOrDefault(r => r.Id == s.Person.Id);
                    if (row is null) continue;
                    // The free-space label is shown only when the drive could be measured.
                    row.Update(s.Summary, shownPhones[s.Person.Id], statuses[s.Person.Id], activity[s.Person.Id],
                        s.Free is { } fr ? Loc.F("{0} free", PeopleService.FormatSize(fr)) : null, now);
                }
                // These properties are computed from the data just applied, so they are raised
                // explicitly after it.
                foreach (var p in new[] {
                    nameof(NeedsPairing), nameof(StatusHeadline), nameof(StatusDetail),
                    nameof(ProfilesHeadline), nameof(ProfilesDetail), nameof(ShowProfilesHeadline), nameof(SelectedProfile), nameof(ShowActivityProfile)})
                    OnPropertyChanged(p);
            }
            // Invoke is synchronous, so the key cleanup below runs only after Apply has finished.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Apply);
            else Apply();
            // Forgets the cached key of a profile whose Hub had a target but gave no summary, so
            // the next read loads the key from the folder again.
            foreach (var s in states.Where(s => s.Target is not null && !s.Summary.IsKnown)) _keys.Remove(s.Person.Id);
        }

        /// <summary>
        /// The pairing prompt wins over the service state, which is used only when pairing is not
        /// needed.
        /// </summary>
        public string StatusHeadline
        {
            get
            {
                if (NeedsPairing) return Loc.T("No phone connected yet");
                return TrayMenuText.Status(ServerInfo?.Status ?? ServerStatus.Unknown);
            }
        }

        public string StatusDetail
        {
            get
            {
                if (NeedsPairing)
                    return Loc.T("Open Shutter Vault on your phone and scan the pairing QR code to connect it to this computer.");
                // Example: an uptime of 26 hours has TotalDays of about 1.08 and Days of 1, so the
                // text reads "Running for" followed by "1 day". Online without an uptime shows
                // just Running.
                return ServerInfo?.Status switch
                {
                    ServerStatus.Online when ServerInfo!.Uptime is not null => Loc.F("Running for {0}", DescribeSpan(ServerInfo.Uptime.Value)),
                    ServerStatus.Online => Loc.T("Running"),
                    ServerStatus.Starting => Loc.T("This usually takes a few seconds"),
                    _ => Loc.T("Your phone can't back up until the backup service is running."),
                };
            }
        }

        public bool IsOnline => ServerInfo?.Status == ServerStatus.Online;

        public string PreviewPreparationText => _previewPreparation?.Text ?? string.Empty;
        /// <summary>
        /// Preparation is shown only while the service is online and the preparation reports itself
        /// visible.
        /// </summary>
        public bool HasPreviewPreparation => IsOnline && (_previewPreparation?.IsVisible ?? false);
        /// <summary>
        /// A full disk counts as a problem only when the preparation is shown at all.
        /// </summary>
        public bool HasPreviewProblem => HasPreviewPreparation && (_previewPreparation?.DiskFull ?? false);
        public string PreviewPreparationExplanation => Loc.T(PreviewPreparation.Explanation);

        /// <summary>
        /// Always raises the three dependent properties, even when the value is unchanged.
        /// </summary>
        private void SetPreviewPreparation(PreviewPreparation? value)
        {
            _previewPreparation = value;
            OnPropertyChanged(nameof(PreviewPreparationText));
            OnPropertyChanged(nameof(HasPreviewPreparation));
            OnPropertyChanged(nameof(HasPreviewProblem));
        }

        /// <summary>
        /// Read from the startup service on every get. The setter raises the property even after a
        /// failure, so the binding re-reads the real state.
        /// </summary>
        public bool StartAtSignIn
        {
            get => _startupService.IsStartupEnabled();
            set
            {
                // Enable or disable is chosen by the requested value; either returns false on
                // failure.
                var ok = value ? _startupService.EnableStartup() : _startupService.DisableStartup();
                if (!ok) Warn(Loc.T("Couldn't change Start automatically."));
                OnPropertyChanged(nameof(StartAtSignIn));
            }
        }

        /// <summary>
        /// Read from the configuration service's current settings object, not from the Settings
        /// property.
        /// </summary>
        public bool KeepAwakeWhenPluggedIn
        {
            get => _configService.GetSettings().KeepAwakeWhenPluggedIn;
            set
            {
                // The settings object is changed in place and saved in the background; an
                // unchanged value returns early without saving.
                var s = _configService.GetSettings();
                if (s.KeepAwakeWhenPluggedIn == value) return;
                s.KeepAwakeWhenPluggedIn = value;
                OnPropertyChanged(nameof(KeepAwakeWhenPluggedIn));
                _ = SaveKeepAwakeAsync(s);
            }
        }

        /// <summary>The language choices. The list is built once and its name
        /// for Automatic is rewritten on the fly the moment the language
        /// changes, so a bound list never needs re-binding.</summary>
        public List<Localization.LanguageChoice> LanguageChoices => _languageChoices;

        /// <summary>
        /// Matches the stored setting, so Automatic stays highlighted even when the active language
        /// came from the system.
        /// </summary>
        public Localization.LanguageChoice? SelectedLanguage
        {
            // What you chose, not what is active, so Automatic is still the
            // highlighted choice when the system is in a third language.
            get => _languageChoices.FirstOrDefault(c => c.Code == LanguageSetting);
            // Ignores null and reselection of the current choice, so rebinding does not trigger a
            // save.
            set { if (value is not null && value.Code != LanguageSetting) SetLanguage(value.Code); }
        }

        /// <summary>
        /// Only the Automatic name goes through localization; the language names stay in their own
        /// language.
        /// </summary>
        private static List<Localization.LanguageChoice> MakeLanguageChoices() => new()
        {
            new() { Code = "auto", Name = Loc.T("Automatic") },
            new() { Code = "en", Name = "English" },
            new() { Code = "es", Name = "Español" },
        };

        /// <summary>
        /// Any stored value other than "en" or "es", including null, is treated as "auto". For
        /// example, "fr" reads as "auto".
        /// </summary>
        private string LanguageSetting
        {
            get
            {
                var s = _configService.GetSettings().Language;
                return s is "en" or "es" ? s : "auto";
            }
        }

        /// <summary>
        /// Saves the choice, then switches the UI only if the resolved language differs from the
        /// active one. It is async void, so every failure must be caught here; a failed save warns
        /// and leaves the UI language unchanged.
        /// </summary>
        private async void SetLanguage(string language)
        {
            var s = _configService.GetSettings();
            // Returns when the choice is already stored, so picking the same entry does not save
            // again.
            if (LanguageSetting == language) return;
            s.Language = language;
            OnPropertyChanged(nameof(SelectedLanguage));
            try { await _configService.SaveSettingsAsync(s); }
            catch (Exception ex)
            {
                LogLine($"Language not saved: {ex.Message}");
                Warn(Loc.T("Couldn't save your settings."));
                return;
            }
            var target = Loc.Resolve(language);
            // For example, choosing Automatic when the system language resolves to the language
            // already active saves the setting but needs no switch.
            if (target == Loc.Current) return;
            // Background priority lets the current binding update finish before every property is
            // raised.
            Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, () => ApplyLanguage(target));
        }

        /// <summary>
        /// Switches the active language, then rebuilds everything that holds text. The switch comes
        /// first because the Automatic name and every raised property are read after it.
        /// </summary>
        private void ApplyLanguage(string target)
        {
            Localization.Loc.Switch(target);
            _languageChoices[0].Name = Loc.T("Automatic");
            RaiseAllChanged();
            OnPropertyChanged(nameof(SelectedLanguage));
            Updates.RaiseAllChanged();
            foreach (var row in PeopleRows) row.RaiseAllChanged();
            // Phone descriptions and other texts are built when data is applied, so resetting the
            // stamp makes the refresh below fetch and rebuild them in the new language.
            _summaryFetchedAt = DateTime.MinValue;
            _ = RefreshStatusAsync();
            LogLine($"Language now {target}");
        }

        /// <summary>
        /// The flag is written only after the save succeeds; either failure ends in the same
        /// warning.
        /// </summary>
        private async Task SaveKeepAwakeAsync(AppSettings settings)
        {
            try
            {
                await _configService.SaveSettingsAsync(settings);
                _configService.WriteKeepAwakeFlag();
            }
            catch
            {
                Warn(Loc.T("Couldn't save Keep this computer awake."));
            }
        }

        public string KeepAwakeSwitchText => KeepAwakeText.Switch;
        /// <summary>
        /// The note's wording depends on whether the computer has a battery.
        /// </summary>
        public string KeepAwakeNote => KeepAwakeText.Note(KeepAwake.HasBattery());

        public string AppVersionText
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? Loc.T("Shutter Vault Hub") : Loc.F("Shutter Vault Hub {0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        /// <summary>
        /// True only when the service is online and a summary has been read.
        /// </summary>
        public bool IsAllSafe => IsOnline && Summary.IsKnown;

        /// <summary>
        /// Picks the largest whole unit from the span's components, without rounding. Example: 90
        /// minutes has TotalHours 1.5 and Hours 1, giving "1 hour"; 45 seconds gives "a few
        /// seconds".
        /// </summary>
        private static string DescribeSpan(TimeSpan t)
        {
            if (t.TotalDays >= 1) return t.Days == 1 ? Loc.T("1 day") : Loc.F("{0} days", t.Days);
            if (t.TotalHours >= 1) return t.Hours == 1 ? Loc.T("1 hour") : Loc.F("{0} hours", t.Hours);
            if (t.TotalMinutes >= 1) return t.Minutes == 1 ? Loc.T("1 minute") : Loc.F("{0} minutes", t.Minutes);
            return Loc.T("a few seconds");
        }

        private async Task RefreshSummaryIfStaleAsync()
        {
            // A negative age, for example after the clock was set back, counts as stale rather
            // than fresh.
            var age = (DateTime.Now - _summaryFetchedAt).TotalSeconds;
            if (age >= 0 && age < 30) return;
            // The stamp is set before the awaits, so timer ticks during a slow read return early
            // instead of starting another read.
            _summaryFetchedAt = DateTime.Now;
            // Profiles mode reads every profile and ends here; the calls below are the
            // single-service path.
            if (_people.HasPeople) { await RefreshPeopleAsync(); return; }
            var s = await _statusService.GetLibrarySummaryAsync();
            // A failed read does not replace a known summary with Unknown.
            if (s.IsKnown || !Summary.IsKnown) Summary = s;
            SetPreviewPreparation(await _statusService.GetPreviewPreparationAsync());
            await RefreshPhonesAsync();
            await RefreshBackupsAsync();
        }

        public bool HasPhones
        {
            get => _hasPhones;
            private set => SetProperty(ref _hasPhones, value);
        }

        /// <summary>
        /// Legacy path. A null list means the service could not be reached and leaves the current
        /// rows in place.
        /// </summary>
        private async Task RefreshPhonesAsync()
        {
            var list = await _statusService.GetPairedPhonesAsync();
            if (list is null) return; // unreachable — keep the last known list
            var dispatcher = Application.Current?.Dispatcher;
            void Apply()
            {
                Phones.Clear();
                foreach (var p in list.OrderByDescending(p => p.LastSeenAt ?? p.CreatedAt ?? DateTime.MinValue))
                {
                    Phones.Add(new PhoneRow(p, DescribePhoneBackup(p), DescribePhone(p),
                        () => ConfirmRemovePhone(p),
                        () => PromptRenamePhone(p)));
                }
                HasPhones = Phones.Count > 0;
            }
            if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Apply);
            else Apply();
        }

        /// <summary>
        /// Example: 0 gives "Nothing backed up yet", 1 gives the singular text, and 2500 gives
        /// "2,500 items backed up" in an N0 culture.
        /// </summary>
        public static string DescribePhoneBackup(PairedPhone p)
        {
            return p.MediaCount switch
            {
                0 => Loc.T("Nothing backed up yet"),
                1 => Loc.T("1 item backed up"),
                _ => Loc.F("{0:N0} items backed up", p.MediaCount),
            };
        }

        /// <summary>
        /// Joins up to three parts with " · ": the phone's reported name only if it has a custom
        /// name, the profile name if given, then one state. Moved wins over an overdue backup,
        /// which wins over last seen; otherwise the phone has never connected. Example: last seen
        /// 30 seconds ago gives "Last connected just now".
        /// </summary>
        public static string DescribePhone(PairedPhone p, string? profile = null)
        {
            var parts = new List<string>();
            if (p.HasCustomName && !string.IsNullOrWhiteSpace(p.ReportedName)) parts.Add(p.ReportedName!);
            if (!string.IsNullOrWhiteSpace(profile)) parts.Add(profile!);
            if (p.MovedAt is not null)
            {
                parts.Add(Loc.T("Moved to another computer"));
            }
            else if (p.BackupOverdue && p.LastBackupAt is { } due)
            {
                // The overdue span is measured from the last backup time, not from the last
                // connection.
                parts.Add(Loc.F("No backup in {0}", DescribeSpan(DateTime.Now - due)));
            }
            else if (p.LastSeenAt is { } seen)
            {
                var gap = DateTime.Now - seen;
                parts.Add(gap.TotalMinutes < 1 ? Loc.T("Last connected just now") : Loc.F("Last connected {0} ago", DescribeSpan(gap)));
            }
            else
                parts.Add(Loc.T("Never connected"));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Legacy rename. The prompt starts empty when the phone has no custom name, so confirming
        /// it unchanged keeps the reported name.
        /// </summary>
        private void PromptRenamePhone(PairedPhone p)
        {
            ShowPrompt(Loc.T("Name this phone"),
                Loc.F("A name helps you tell this phone from others. Leave it empty to use \"{0}\".", p.ReportedName),
                Loc.T("Save"), initial: p.HasCustomName ? p.Name : string.Empty,
                onConfirm: async name =>
                {
                    var ok = await _statusService.RenamePhoneAsync(p.Id, name);
                    if (!ok) Warn(Loc.F("Couldn't rename {0}", p.Name));
                    // Resetting the stamp makes the next call re-read at once instead of waiting
                    // up to 30 seconds.
                    _summaryFetchedAt = DateTime.MinValue;
                    await RefreshSummaryIfStaleAsync();
                });
        }

        /// <summary>
        /// Legacy removal. The text also mentions creating a new access key, which exists only in
        /// this mode.
        /// </summary>
        private void ConfirmRemovePhone(PairedPhone p)
        {
            ShowConfirm(Loc.F("Remove {0}?", p.Name),
                Loc.T("Its photos stay on this computer. Use this to clear out old entries, such as the ones left each time the Shutter Vault app is reinstalled. A phone that's still paired will reappear the next time it backs up; to stop a phone for good, create a new access key."),
                Loc.T("Remove"), async () =>
                {
                    var ok = await _statusService.RemovePhoneAsync(p.Id);
                    if (ok) Tell(Loc.F("Removed {0}", p.Name));
                    else Warn(Loc.F("Couldn't remove {0}", p.Name));
                    _summaryFetchedAt = DateTime.MinValue;
                    await RefreshSummaryIfStaleAsync();
                });
        }

        /// <summary>
        /// The environment file is rewritten from the current settings before starting, so the
        /// service starts with the port, folder and host shown. On success the log session restarts
        /// and the view is cleared; status is refreshed either way.
        /// </summary>
        private async Task StartServerAsync()
        {
            try
            {
                IsLoading = true;
                await _configService.UpdateEnvironmentFileAsync(Settings.Port, Settings.UploadDirectory, Settings.Host);
                if (await _processManager.StartServerAsync())
                {
                    Tell(Loc.T("Backup service started"));
                    _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("The backup service is running."));
                    // Starting a new session means only logs written after this start are appended
                    // to the view.
                    _processManager.ResetLogSession();
                    LogOutput = string.Empty;
                }
                else
                {
                    var reason = _processManager.LastErrorMessage ?? Loc.T("Unknown error");
                    Warn(Loc.T("The backup service didn't start."), reason);
                }
                await RefreshStatusAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start server");
                Warn(Loc.T("The backup service didn't start."), ex.Message);
            }
            finally
            {
                // Runs on every exit path, so the buttons never stay disabled after a failure.
                IsLoading = false;
                OnPropertyChanged(nameof(CanEditNetwork));
            }
        }

        /// <summary>
        /// Unlike start and restart, stopping does not rewrite the environment file.
        /// </summary>
        private async Task StopServerAsync()
        {
            try
            {
                IsLoading = true;
                if (await _processManager.StopServerAsync())
                {
                    Tell(Loc.T("Backup service stopped"));
                    _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("The backup service has stopped. Your phone can't back up until it starts again."));
                }
                else
                {
                    var reason = _processManager.LastErrorMessage ?? Loc.T("Unknown error");
                    Warn(Loc.T("The backup service didn't stop."), reason);
                }
                await RefreshStatusAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop server");
                Warn(Loc.T("The backup service didn't stop."), ex.Message);
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(CanEditNetwork));
            }
        }

        /// <summary>
        /// Same steps as start: rewrite the environment file, restart, reset the log session on
        /// success, then refresh status.
        /// </summary>
        private async Task RestartServerAsync()
        {
            try
            {
                IsLoading = true;
                await _configService.UpdateEnvironmentFileAsync(Settings.Port, Settings.UploadDirectory, Settings.Host);
                if (await _processManager.RestartServerAsync())
                {
                    Tell(Loc.T("Backup service restarted"));
                    _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("The backup service has restarted."));
                    _processManager.ResetLogSession();
                    LogOutput = string.Empty;
                }
                else
                {
                    var reason = _processManager.LastErrorMessage ?? Loc.T("Unknown error");
                    Warn(Loc.T("The backup service didn't restart."), reason);
                }
                await RefreshStatusAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restart server");
                Warn(Loc.T("The backup service didn't restart."), ex.Message);
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(CanEditNetwork));
            }
        }

        /// <summary>
        /// With profiles, the selected or first profile's gallery opens instead. Otherwise it waits
        /// up to 12 seconds for the service to answer before opening the browser.
        /// </summary>
        private async Task OpenDashboardAsync()
        {
            if (_people.HasPeople) { await OpenGalleryForPeopleAsync(); return; }
            try
            {
                if (!await WaitForServerAsync(TimeSpan.FromSeconds(12)))
                {
                    Warn(Loc.T("Couldn't open your library. The backup service isn't responding."));
                    return;
                }
                Process.Start(new ProcessStartInfo(_configService.GetGalleryUrl(true)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open gallery");
                Warn(Loc.T("Couldn't open your library."), ex.Message);
            }
        }

        /// <summary>
        /// Probes, then waits 500 ms, until a probe succeeds or the budget runs out. A 12-second
        /// budget allows at most about 24 probes, fewer when probes are slow. UtcNow keeps the
        /// deadline free of daylight-saving shifts.
        /// </summary>
        private async Task<bool> WaitForServerAsync(TimeSpan budget)
        {
            var deadline = DateTime.UtcNow + budget;
            while (DateTime.UtcNow < deadline)
            {
                if (await _statusService.IsServerReachableAsync()) return true;
                await Task.Delay(500);
            }
            return false;
        }

        /// <summary>
        /// Updates ServerInfo from the process manager, appends new session logs while online, then
        /// refreshes storage, raises the status properties and either refreshes the summary or
        /// clears it. Exceptions are logged only, since the timer calls this every five seconds.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            try
            {
                ServerInfo = await _processManager.GetServerStatusAsync();

                if (ServerInfo.Status == ServerStatus.Online)
                {
                    var newLogs = await _processManager.GetSessionLogsAsync();
                    // Only non-empty log chunks are appended; each chunk starts on a new line
                    // unless the view is empty.
                    if (!string.IsNullOrEmpty(newLogs))
                    {
                        // Keep only the latest N lines to reduce UI work and immediately purge old lines
                        LogOutput = KeepLastLines(LogOutput + (LogOutput.Length > 0 ? Environment.NewLine : string.Empty) + newLogs, LogViewMaxLines);
                    }
                }
                else
                {
                    // When the process manager does not report Online but the service still
                    // answers, status is shown as online and reachable anyway.
                    if (await _statusService.IsServerReachableAsync())
                        ServerInfo = new ServerInfo { Status = ServerStatus.Online, LastUpdated = DateTime.Now, IsReachable = true };
                }

                // Storage is refreshed on every tick, so a drive plugged in or removed shows
                // within five seconds.
                RefreshStorageInfo();
                OnPropertyChanged(nameof(StatusHeadline));
                OnPropertyChanged(nameof(StatusDetail));
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(IsAllSafe));
                OnPropertyChanged(nameof(NeedsPairing));

                if (ServerInfo.Status == ServerStatus.Online)
                {
                    await RefreshSummaryIfStaleAsync();
                }
                else
                {
                    // Going offline clears the summary and preview and resets the stamp, so the
                    // first tick after the service comes back reads fresh data.
                    Summary = LibrarySummary.Unknown;
                    SetPreviewPreparation(null);
                    _summaryFetchedAt = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh status");
            }
        }

        /// <summary>
        /// Scans newlines from the end. When the maxLines-th newline from the end is found,
        /// everything after it is kept. Example with maxLines 3 and "a\nb\nc\nd": the third newline
        /// from the end follows "a", giving "b\nc\nd". A trailing newline counts as a line break,
        /// so "a\nb\n" with maxLines 2 keeps "b\n".
        /// </summary>
        private static string KeepLastLines(string text, int maxLines)
        {
            var end = text.Length - 1;
            var newlines = 0;
            while (end >= 0)
            {
                var i = text.LastIndexOf('\n', end);
                // Fewer newlines than the limit returns the text unchanged, including empty text.
                if (i < 0) return text;            // fewer lines than max
                // With maxLines 1 this keeps only the text after the last newline.
                if (newlines + 1 == maxLines) return text.Substring(i + 1);  // cut after the maxLines-th newline
                end = i - 1;
                newlines++;
            }

            return text;
        }

        /// <summary>
        /// Resetting the session before clearing keeps the next refresh from appending lines that
        /// were just cleared.
        /// </summary>
        private void ClearLogsView()
        {
            try
            {
                // Also reset the session so future logs start from now
                _processManager.ResetLogSession();
                LogOutput = string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear logs view");
            }
        }

        private async Task CopyLogsToClipboardAsync()
        {
            try
            {
                var logs = LogOutput;
                // Blank logs return without touching the clipboard.
                if (string.IsNullOrWhiteSpace(logs)) return;

                // WPF clipboard requires STA thread; use Dispatcher if available
                var dispatcher = Application.Current?.Dispatcher;
                // The WPF clipboard must be used on the UI thread, so calls from another thread go
                // through the dispatcher.
                if (dispatcher is not null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => Clipboard.SetText(logs));
                }
                else
                {
                    Clipboard.SetText(logs);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to copy logs to clipboard");
                Warn(Loc.T("Couldn't copy the log."), ex.Message);
            }
            // Keeps the async signature used by the command; no work is awaited.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Saves settings, rewrites the environment file, refreshes storage and lets the schedule
        /// re-evaluate. If the service is online it is restarted so it picks up the new
        /// environment. IsLoading is cleared on every path.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            try
            {
                IsLoading = true;
                await _configService.SaveSettingsAsync(Settings);
                // The environment file is written after the save, so both hold the same port,
                // folder and host.
                await _configService.UpdateEnvironmentFileAsync(Settings.Port, Settings.UploadDirectory, Settings.Host);
                RefreshStorageInfo();
                await _scheduleService.EvaluateNowAsync();
                if (ServerInfo.Status == ServerStatus.Online)
                {
                    Tell(Loc.T("Restarting the backup service…"));
                    await _processManager.RestartServerAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save settings");
                Warn(Loc.T("Couldn't save your settings."), ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Progress and results go only to the log view, not to the notice.
        /// </summary>
        private async Task InstallPM2Async()
        {
            try
            {
                IsLoading = true;
                LogLine("Installing PM2...");
                var success = await _processManager.InstallPM2Async();
                if (success)
                    LogLine("PM2 installed successfully");
                else
                {
                    var reason = _processManager.LastErrorMessage ?? Loc.T("Unknown error");
                    LogLine($"Failed to install PM2: {reason}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to install PM2");
                LogLine($"Error installing PM2: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Adds a firewall rule for the Node executable the service runs under. A missing
        /// executable path gives the same warning as a refused rule.
        /// </summary>
        private async Task OpenFirewallPortAsync()
        {
            try
            {
                IsLoading = true;
                // Allow the specific program that listens — not every program on
                // this computer, and not every port.
                var node = _processManager.NodeExecutableFullPath;
                if (node is null)
                {
                    Warn(Loc.T("Windows Firewall wasn't changed"));
                    return;
                }

                if (await _firewallService.AllowAppAsync(node))
                    Tell(Loc.T("Windows Firewall now allows Shutter Vault Hub"));
                else
                    Warn(Loc.T("Windows Firewall wasn't changed"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open firewall port");
                Warn(Loc.T("Windows Firewall wasn't changed"), ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Only logs hints when Node or the process manager is missing; nothing is installed here.
        /// </summary>
        private async Task CheckPrerequisitesAsync()
        {
            // A packaged install has nothing for the user to install.
            if (_processManager.IsPackagedInstall)
                return;

            try
            {
                var nodeInstalled = await _processManager.IsNodeInstalledAsync();
                var pm2Installed = await _processManager.IsPM2InstalledAsync();
                if (!nodeInstalled)
                    LogLine("Node.js not detected - please install Node.js");
                if (!pm2Installed)
                    LogLine("PM2 not detected - consider installing for better process management");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check prerequisites");
            }
        }

        /// <summary>
        /// Shows the resolved folder and its drive's free and total space in decimal gigabytes.
        /// Example: 50e9 free of 500e9 gives "50.0 GB free", "500.0 GB total" and 10%, which is not
        /// low because the test is strictly below 10.
        /// </summary>
        private void RefreshStorageInfo()
        {
            try
            {
                // A blank folder sets only Available and Location; the free, total and percent
                // values keep whatever they held before.
                var configured = Settings?.UploadDirectory ?? string.Empty;
                if (string.IsNullOrWhiteSpace(configured))
                {
                    StorageAvailable = false;
                    StorageLocation = Loc.T("Not set");
                    return;
                }

                // A relative path is resolved against the process's current directory.
                var full = Path.IsPathRooted(configured) ? configured : Path.GetFullPath(configured);
                StorageLocation = full;

                try
                {
                    var root = Path.GetPathRoot(full);
                    if (string.IsNullOrWhiteSpace(root))
                    {
                        StorageAvailable = false;
                        return;
                    }

                    var drive = new DriveInfo(root);
                    // Decimal gigabytes of 1,000,000,000 bytes, not 2^30.
                    var freeGb = drive.AvailableFreeSpace / 1_000_000_000.0;
                    var totalGb = drive.TotalSize / 1_000_000_000.0;

                    StorageFreeText = Loc.F("{0:F1} GB free", freeGb);
                    StorageTotalText = Loc.F("{0:F1} GB total", totalGb);
                    // A zero-size drive gives 0% instead of dividing by zero.
                    StorageFreePercent = totalGb > 0 ? (freeGb / totalGb) * 100 : 0;
                    StorageLow = StorageFreePercent < 10;
                    StorageAvailable = true;
                }
                catch
                {
                    // Reached when the drive cannot be queried, for example a removed drive; all
                    // readouts are set to their unavailable values.
                    StorageFreeText = Loc.T("Unavailable");
                    StorageTotalText = string.Empty;
                    StorageFreePercent = 0;
                    StorageLow = false;
                    StorageAvailable = false;
                }
            }
            catch (Exception ex)
            {
                // Reached when resolving the path itself throws; the configured text is shown as
                // it was entered.
                _logger.LogDebug(ex, "RefreshStorageInfo failed");
                StorageAvailable = false;
                StorageLocation = Settings?.UploadDirectory ?? string.Empty;
            }
        }

        /// <summary>
        /// Does nothing once setup is completed. Otherwise it opens a folder picker and, after the
        /// user confirms a different folder, stores it and saves at once.
        /// </summary>
        private void BrowseUploadDirectory()
        {
            if (Settings.SetupCompleted) return;
            try
            {
                using var dialog = new Forms.FolderBrowserDialog
                {
                    Description = Loc.T("Choose where to keep your photos and videos"),
                    UseDescriptionForTitle = true
                };

                // The picker starts in the current folder only when it still exists.
                if (!string.IsNullOrWhiteSpace(Settings.UploadDirectory) && Directory.Exists(Settings.UploadDirectory))
                {
                    dialog.InitialDirectory = Settings.UploadDirectory;
                    dialog.SelectedPath = Settings.UploadDirectory;
                }

                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    var chosen = dialog.SelectedPath;
                    // Example: "D:\Photos\" and "d:\photos" compare equal after resolving,
                    // trimming the trailing backslash and ignoring case, so nothing is asked.
                    var current = Settings.UploadDirectory ?? string.Empty;
                    // No change → nothing to confirm.
                    if (string.Equals(Path.GetFullPath(chosen).TrimEnd('\\'),
                                      string.IsNullOrWhiteSpace(current) ? "" : Path.GetFullPath(current).TrimEnd('\\'),
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // The change is applied only from the confirm action; cancelling leaves
                    // Settings untouched.
                    ShowConfirm(Loc.T("Switch backup folder?"),
                        Loc.F("Shutter Vault Hub will save new backups to:\n{0}\n\n", chosen) +
                        Loc.T("Your previous backups stay safe where they already are."),
                        Loc.T("Switch folder"),
                        () =>
                        {
                            // The same Settings instance is changed and raised by name, because
                            // the reference itself does not change.
                            Settings.UploadDirectory = chosen;
                            OnPropertyChanged(nameof(Settings));
                            // Refresh the drive readout now and save right away, so
                            // the change is kept.
                            RefreshStorageInfo();
                            _ = SaveSettingsAsync();
                        });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to browse upload directory");
            }
        }

        /// <summary>
        /// Stores the chosen script path in Settings only; it is saved the next time settings are
        /// saved.
        /// </summary>
        private void BrowseServerScript()
        {
            try
            {
                using var dialog = new Forms.OpenFileDialog
                {
                    Title = Loc.T("Select Node server script (server.js)"),
                    Filter = Loc.T("JavaScript files (*.js)|*.js|All files (*.*)|*.*"),
                    CheckFileExists = true
                };

                if (!string.IsNullOrWhiteSpace(Settings.ServerPath))
                {
                    // GetDirectoryName can throw on a malformed path; the dialog then opens in its
                    // default folder.
                    try { dialog.InitialDirectory = Path.GetDirectoryName(Settings.ServerPath) ?? string.Empty; } catch { }
                }

                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    Settings.ServerPath = dialog.FileName;
                    OnPropertyChanged(nameof(Settings));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to browse server script");
            }
        }

        /// <summary>
        /// Replaces the single computer key after confirmation, then saves, which restarts an
        /// online service. In profiles mode it returns at once.
        /// </summary>
        private void GenerateApiToken()
        {
            // On a profile set, tokens are created per profile; the Settings
            // field is not read there, and "new key" would mean nothing.
            if (_people.HasPeople) return;
            try
            {
                ShowConfirm(Loc.T("Create a new access key?"), Loc.T("Every phone paired with this computer will stop backing up until you pair it again with the new pairing QR code. Do this if someone you don't trust has seen your pairing QR code."),
                    Loc.T("Create new key"), () =>
                {
                    // The new token lives in Settings only until SaveSettingsAsync writes it.
                    Settings.ApiToken = TokenGenerator.GenerateToken();
                    OnPropertyChanged(nameof(Settings));
                    Tell(Loc.T("New access key created. Pair your phones again."));
                    _ = SaveSettingsAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate API token");
                Warn(Loc.T("Couldn't create a new access key."), ex.Message);
            }
        }

        /// <summary>
        /// In profiles mode this opens the add-phone flow. Otherwise it builds the main address and
        /// one address per other network adapter and shows them with the key in the QR window.
        /// </summary>
        private void ShowPairingQr()
        {
            if (_people.HasPeople) { ShowPairingQrForPeople(); return; }
            try
            {
                // Falls back to the connect host when no LAN IPv4 address is found.
                var ip = _configService.GetLanIPv4();
                if (string.IsNullOrWhiteSpace(ip))
                {
                    ip = _configService.GetConnectHost();
                }
                var port = Settings?.Port is > 0 ? Settings!.Port : _configService.GetPort();

                var baseUrl = $"http://{ip}:{port}";
                var apiToken = Settings?.ApiToken ?? string.Empty;

                // The window is not opened without a key.
                if (string.IsNullOrWhiteSpace(apiToken))
                {
                    Warn(Loc.T("Create an access key in Settings > Advanced first."));
                    return;
                }

                // Also offer every other adapter's address: whichever network a
                // phone is on, one of the codes includes it.
                var others = new List<string>();
                foreach (var a in _configService.GetAllLanIPv4())
                {
                    var u = $"http://{a}:{port}";
                    if (!string.Equals(u, baseUrl, StringComparison.OrdinalIgnoreCase)) others.Add(u);
                }
                var win = new Views.PairingQrWindow(baseUrl, apiToken, string.Join(",", others));
                // The main window becomes the owner only when it is visible; failures here are
                // ignored so the dialog still opens.
                try { if (Application.Current?.MainWindow is { IsVisible: true } mw) win.Owner = mw; } catch { }
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to show pairing QR");
                Warn(Loc.T("Couldn't show the pairing QR code."), ex.Message);
            }
        }

        #region Confirm dialog (in-window overlay)

        public bool ConfirmVisible { get => _confirmVisible; private set => SetProperty(ref _confirmVisible, value); }
        public string ConfirmTitle { get => _confirmTitle; private set => SetProperty(ref _confirmTitle, value); }
        public string ConfirmBody { get => _confirmBody; private set => SetProperty(ref _confirmBody, value); }
        public string ConfirmButton { get => _confirmButton; private set => SetProperty(ref _confirmButton, value); }
        /// <summary>
        /// A new command is built on each get. The overlay is hidden and the action cleared before
        /// it runs, so an action that opens another overlay is not wiped afterwards.
        /// </summary>
        public ICommand ConfirmYesCommand => new RelayCommand(() => { ConfirmVisible = false; var a = _confirmAction; _confirmAction = null; a?.Invoke(); });
        /// <summary>
        /// Dismissing drops the pending action without running it.
        /// </summary>
        public ICommand ConfirmNoCommand => new RelayCommand(() => { ConfirmVisible = false; _confirmAction = null; });

        public bool ConfirmHasInput { get => _confirmHasInput; private set => SetProperty(ref _confirmHasInput, value); }

        public string ConfirmInput
        {
            get => _confirmInput;
            set => SetProperty(ref _confirmInput, value);
        }

        /// <summary>
        /// Resets the input flag, so a plain confirm never shows a leftover text box from an
        /// earlier prompt.
        /// </summary>
        private void ShowConfirm(string title, string body, string button, Action onConfirm)
        {
            ConfirmHasInput = false;
            ConfirmTitle = title; ConfirmBody = body; ConfirmButton = button;
            _confirmAction = onConfirm; ConfirmVisible = true;
        }

        /// <summary>
        /// The wrapper reads ConfirmInput when Yes is pressed, so it passes what the user typed,
        /// not the initial value.
        /// </summary>
        private void ShowPrompt(string title, string body, string button, string initial, Action<string> onConfirm)
        {
            ShowConfirm(title, body, button, () => onConfirm(ConfirmInput));
            ConfirmInput = initial;
            // ShowConfirm resets ConfirmHasInput to false, so it must be set after that call.
            ConfirmHasInput = true; // set AFTER ShowConfirm so it wins
        }

        #endregion

        // Called when the Settings window opened/closed: pull any fresh settings
        // (e.g. Start at sign-in) into this VM so the window shows current values.
        public void ReloadSettings()
        {
            // Order: settings first, since storage, gallery URL and address all read them.
            ShowSettings(_configService.GetSettings());
            OnPeopleChanged();
            UpdateGalleryUrl();
            RefreshStorageInfo();
            OnPropertyChanged(nameof(ComputerAddress));
        }

        public string ComputerAddress
        {
            get
            {
                var ip = _configService.GetLanIPv4();
                if (string.IsNullOrWhiteSpace(ip)) ip = _configService.GetConnectHost();
                return $"http://{ip}:{(Settings?.Port is > 0 ? Settings!.Port : _configService.GetPort())}";
            }
        }

        /// <summary>
        /// Sets the field directly and always raises, so bindings refresh even when the service
        /// hands back the same instance.
        /// </summary>
        private void ShowSettings(AppSettings settings)
        {
            _settings = settings;
            OnPropertyChanged(nameof(Settings));
        }

        /// <summary>
        /// Can arrive from any thread; the settings-dependent readouts are refreshed on the
        /// dispatcher.
        /// </summary>
        private void OnSettingsChanged(object? sender, EventArgs e)
        {
            void Apply()
            {
                var s = _configService.GetSettings();
                ShowSettings(s);
                UpdateGalleryUrl();
                RefreshStorageInfo();
                OnPropertyChanged(nameof(ComputerAddress));
            }
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Apply);
            else Apply();
        }

        /// <summary>
        /// Copies the schedule text and in-schedule flag on the UI thread.
        /// </summary>
        private void OnScheduleStateChanged(object? sender, EventArgs e)
        {
            void Apply()
            {
                ScheduleStatusText = _scheduleService.NextEventText;
                IsWithinSchedule = _scheduleService.IsWithinSchedule;
            }
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Apply);
            else Apply();
        }

        /// <summary>
        /// Errors are logged only; success adds a line with the updated schedule text.
        /// </summary>
        private async Task ApplyScheduleNowAsync()
        {
            try
            {
                await _scheduleService.EvaluateNowAsync();
                LogLine($"Schedule applied · {ScheduleStatusText}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ApplyScheduleNowAsync failed");
            }
        }

        /// <summary>
        /// Called from the command on the UI thread, so the clipboard is used directly.
        /// </summary>
        private void CopyActivity()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ActivityText)) return;
                Clipboard.SetText(ActivityText);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to copy activity");
            }
        }

        #region Inline status notice (in-window, calm, fades out)

        /// <summary>
        /// Raised with the message text for every notice; exceptions thrown by handlers are
        /// swallowed.
        /// </summary>
        public event Action<string>? StatusMessageAdded;

        /// <summary>
        /// Raises even for an equal value, and HasNotice is raised alongside it.
        /// </summary>
        public string NoticeText
        {
            get => _noticeText;
            private set
            {
                _noticeText = value;
                OnPropertyChanged(nameof(NoticeText));
                OnPropertyChanged(nameof(HasNotice));
            }
        }

        public bool NoticeIsWarning
        {
            get => _noticeIsWarning;
            private set { _noticeIsWarning = value; OnPropertyChanged(nameof(NoticeIsWarning)); }
        }

        /// <summary>
        /// An empty text hides the notice.
        /// </summary>
        public bool HasNotice => _noticeText.Length > 0;
        /// <summary>
        /// Built once on first access and then reused.
        /// </summary>
        public ICommand CloseNoticeCommand => _closeNotice ??= new RelayCommand(CloseNotice);

        /// <summary>
        /// Stopping the timer first keeps a later tick from clearing a newer notice.
        /// </summary>
        private void CloseNotice()
        {
            _noticeTimer?.Stop();
            NoticeText = "";
        }

        /// <summary>
        /// Appends one timestamped line using the short time pattern. Unlike session logs this does
        /// not trim to LogViewMaxLines; the next online refresh trims the whole text.
        /// </summary>
        private void LogLine(string text) =>
            LogOutput = LogOutput + (LogOutput.Length > 0 ? Environment.NewLine : string.Empty) + $"[{DateTime.Now:t}] {text}";

        /// <summary>
        /// Success notices fade after five seconds.
        /// </summary>
        private void Tell(string message) => AddStatusMessage(message, false);
        /// <summary>
        /// Warnings stay until dismissed; an optional reason goes to the log view only.
        /// </summary>
        private void Warn(string message, string? reason = null) => AddStatusMessage(message, true, reason);

        /// <summary>
        /// Raise a calm in-window notice. Success messages fade out after a few
        /// seconds; warnings stay until dismissed. Thread-safe (dispatches to UI).
        /// </summary>
        private void AddStatusMessage(string message, bool warning = false, string? reason = null)
        {
            // The reason is logged before the notice changes, so the log keeps the detail the
            // notice leaves out.
            void Show()
            {
                if (!string.IsNullOrWhiteSpace(reason))
                    LogLine(message + " " + reason);

                NoticeIsWarning = warning;
                NoticeText = message;
                // Any running countdown is stopped, so a warning that replaces a success notice
                // does not fade.
                _noticeTimer?.Stop();
                if (!warning)
                {
                    _noticeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    // Removing before adding leaves exactly one handler on the reused timer.
                    _noticeTimer.Tick -= OnNoticeTimerTick;
                    _noticeTimer.Tick += OnNoticeTimerTick;
                    _noticeTimer.Start();
                }
                try { StatusMessageAdded?.Invoke(message); } catch { }
            }
            // Invoke is synchronous, so the notice is visible by the time the call returns.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Show);
            else Show();
        }

        /// <summary>
        /// Fades a success notice by closing it.
        /// </summary>
        private void OnNoticeTimerTick(object? sender, EventArgs e) => CloseNotice();

        #endregion

        /// <summary>
        /// HasDamagedNotice is raised only when the text actually changes.
        /// </summary>
        public string DamagedNotice
        {
            get => _damagedNotice;
            private set { if (SetProperty(ref _damagedNotice, value)) OnPropertyChanged(nameof(HasDamagedNotice)); }
        }

        public bool HasDamagedNotice => !string.IsNullOrEmpty(_damagedNotice);

        /// <summary>
        /// Example: 3 waiting and 1 gone give the plural waiting sentence and the singular gone
        /// sentence joined by a space. Both zero give an empty string, which hides the notice.
        /// </summary>
        public static string DamagedText(int waiting, int gone)
        {
            var parts = new List<string>();
            if (waiting > 0)
                parts.Add(waiting == 1
                    ? Loc.T("1 backed-up file is damaged on the drive. The phone will send it again at its next backup.")
                    : Loc.F("{0:N0} backed-up files are damaged on the drive. The phone will send them again at its next backup.", waiting));
            if (gone > 0)
                parts.Add(gone == 1
                    ? Loc.T("1 damaged file can't be repaired: it's no longer on the phone.")
                    : Loc.F("{0:N0} damaged files can't be repaired: they're no longer on the phone.", gone));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Legacy path. Both reads finish before anything is applied; a null result keeps the
        /// previous list or notice.
        /// </summary>
        private async Task RefreshBackupsAsync()
        {
            var damaged = await _statusService.GetDamagedCopiesAsync();
            var list = await _statusService.GetRecentBackupsAsync();
            void Apply()
            {
                if (list is not null)
                {
                    _backups = list;
                    MarkBackupsRead();
                }
                // A report of zero damaged files clears the notice, because DamagedText returns an
                // empty string.
                if (damaged is not null)
                {
                    DamagedNotice = DamagedText(damaged.Waiting, damaged.Gone);
                }
                RebuildActivity();
            }
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(Apply);
            else Apply();
        }

        /// <summary>
        /// Opens the log directory in Explorer, or warns when it is missing or empty.
        /// </summary>
        private async Task OpenLogsAsync()
        {
            try
            {
                var logDir = _processManager.GetLogDirectory();
                if (string.IsNullOrWhiteSpace(logDir) || !Directory.Exists(logDir))
                {
                    Warn(Loc.T("There are no logs yet."));
                    return;
                }

                // The path is quoted so folders with spaces open as one argument.
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + logDir + "\"",
                    UseShellExecute = true
                };
                Process.Start(psi);
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open logs");
                Warn(Loc.T("Couldn't open the log folder."), ex.Message);
            }
        }

        /// <summary>
        /// With exactly one profile its folder opens. With more than one profile, or none, it falls
        /// back to the configured upload folder.
        /// </summary>
        private void OpenStorageFolder()
        {
            if (_people.HasPeople && _people.People.Count == 1) { OpenFolder(_people.People[0].Folder); return; }
            // StorageLocation holds the resolved path, or the "Not set" text when no folder is
            // configured, which is why Settings is checked below.
            var dir = StorageLocation;
            try
            {
                // Checked before the directory test, because with no folder StorageLocation holds
                // display text, not a path.
                if (string.IsNullOrWhiteSpace(Settings?.UploadDirectory))
                {
                    Warn(Loc.T("No folder has been chosen for your photos yet. Choose one in Settings."));
                    return;
                }
                if (!Directory.Exists(dir))
                {
                    Warn(Loc.T("Couldn't open the folder. Is the drive plugged in?"));
                    return;
                }
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + Path.TrimEndingDirectorySeparator(dir) + "\"",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open the storage folder");
                Warn(Loc.T("Couldn't open the folder."), ex.Message);
            }
        }

        /// <summary>
        /// Dependent properties are raised on every assignment, even when SetProperty finds no
        /// change.
        /// </summary>
        public LibrarySummary Summary
        {
            get => _summary;
            private set
            {
                SetProperty(ref _summary, value);
                OnPropertyChanged(nameof(IsAllSafe));
                OnPropertyChanged(nameof(NeedsPairing));
                OnPropertyChanged(nameof(StatusHeadline));
                OnPropertyChanged(nameof(StatusDetail));
            }
        }

        /// <summary>
        /// Shown only while online; an unknown paired count does not count as no phones, because
        /// the combined count is -1.
        /// </summary>
        public bool NeedsPairing => IsOnline && Summary.NoPhonesPaired;

        /// <summary>
        /// Shared client for the per-profile health probes; each probe gives up after three
        /// seconds.
        /// </summary>
        private static readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(3) };

        /// <summary>
        /// Stops the timer and detaches from the settings and schedule events.
        /// </summary>
        public void Dispose()
        {
            _statusTimer?.Stop();
            _configService.SettingsChanged -= OnSettingsChanged;
            _scheduleService.ScheduleStateChanged -= OnScheduleStateChanged;
        }

        /// <summary>
        /// Profiles mode starts as soon as the people service holds at least one profile.
        /// </summary>
        public bool HasPeople => _people.HasPeople;
        public bool ShowLegacyHome => !_people.HasPeople;
        /// <summary>
        /// Asks for a first profile only after setup is completed and while no profile exists.
        /// </summary>
        public bool NeedsFirstPerson => (Settings?.SetupCompleted ?? false) && !_people.HasPeople;
        // "Create new key" is only offered on the legacy home; with profiles
        // there is no single computer key to rotate here.
        public bool CanCreateNewKey => !_people.HasPeople;

        /// <summary>
        /// Looked up on every read, so it becomes null once the selected profile's row is removed.
        /// </summary>
        public PersonRow? SelectedProfile => _selectedId is null ? null : PeopleRows.FirstOrDefault(r => r.Id == _selectedId);
        public bool IsProfilesPage => SelectedProfile is null;
        /// <summary>
        /// Profile names prefix activity lines only when there is more than one profile.
        /// </summary>
        public bool ShowActivityProfile => _people.People.Count > 1;
        public bool IsProfilePage => SelectedProfile is not null;

        /// <summary>
        /// Empty while online. Offline it shows a starting text or a paused text depending on the
        /// status.
        /// </summary>
        public string ProfilesHeadline
        {
            get
            {
                if (IsOnline) return string.Empty;
                return ServerInfo?.Status == ServerStatus.Starting ? Loc.T("Starting up…") : Loc.T("Backups are paused");
            }
        }

        public string ProfilesDetail => IsOnline ? string.Empty : Loc.T("Phones can't back up until the backup service is running.");
        public bool ShowProfilesHeadline => !IsOnline;

        /// <summary>
        /// Creates the profile-related commands and builds the rows the first time.
        /// </summary>
        private void InitPeopleCommands()
        {
            SelectProfilesCommand = new RelayCommand(() => Select(null));
            AddPersonCommand = new RelayCommand(AddProfile);
            ClearActivityCommand = new RelayCommand(async () => await ClearActivityAsync(null));
            RebuildPeopleRows();
        }

        /// <summary>
        /// Returns the later of the computer-wide and the profile's clear time, or whichever
        /// exists, or null. Example: computer cleared at 09:00 and profile at 10:00 give 10:00.
        /// </summary>
        private DateTime? ClearedFor(string? profileId)
        {
            var computer = Settings?.ActivityClearedAt;
            var profile = profileId is null ? null : _people.Find(profileId)?.ActivityClearedAt;
            return computer is { } a && profile is { } b ? (a > b ? a : b) : (computer ?? profile);
        }

        /// <summary>
        /// A null id clears all activity by stamping Settings; an id stamps that profile and clears
        /// its row at once. The merged list is rebuilt either way.
        /// </summary>
        private async Task ClearActivityAsync(string? profileId)
        {
            var now = DateTime.Now;
            if (profileId is null) Settings!.ActivityClearedAt = now;
            else if (_people.Find(profileId) is { } p)
            {
                p.ActivityClearedAt = now;
                PeopleRows.FirstOrDefault(r => r.Id == profileId)?.ClearActivity();
            }
            // A failed save warns, but the in-memory clear time stays, so the rows below are still
            // cleared.
            try { await _people.SaveAsync(); }
            catch (Exception ex) { Warn(Loc.T("Couldn't save your settings."), ex.Message); }
            // A computer-wide clear empties every profile row.
            if (profileId is null) foreach (var r in PeopleRows) r.ClearActivity();
            RebuildActivity();
        }
        /// <summary>
        /// async void, so failures are logged here. Rows are reordered when the people service
        /// reports the change.
        /// </summary>
        public async void MoveProfile(string id, int newIndex)
        {
            try { await _people.MoveAsync(id, newIndex); }
            catch (Exception ex) { _logger.LogError(ex, "Moving a profile failed"); }
        }

        /// <summary>
        /// Assigned in InitPeopleCommands, which the constructor calls.
        /// </summary>
        public ICommand SelectProfilesCommand { get; private set; } = null!;
        public ICommand AddPersonCommand { get; private set; } = null!;
        public ICommand ClearActivityCommand { get; private set; } = null!;

        /// <summary>
        /// Null returns to the overview. Each row's IsSelected is set so at most one row is
        /// highlighted.
        /// </summary>
        private void Select(string? id)
        {
            _selectedId = id;
            foreach (var r in PeopleRows) r.IsSelected = r.Id == id;
            OnPropertyChanged(nameof(SelectedProfile));
            OnPropertyChanged(nameof(IsProfilesPage));
            OnPropertyChanged(nameof(IsProfilePage));
        }

        /// <summary>
        /// Rebuilds rows and raises the mode-dependent properties on the UI thread, then resets the
        /// stamp so the next tick reads every profile again.
        /// </summary>
        private void OnPeopleChanged()
        {
            void Apply()
            {
                RebuildPeopleRows();
                foreach (var p in new[] { nameof(HasPeople), nameof(ShowLegacyHome), nameof(NeedsFirstPerson), nameof(CanCreateNewKey), nameof(ProfilesHeadline), nameof(ProfilesDetail), nameof(ShowProfilesHeadline), nameof(SelectedProfile), nameof(IsProfilesPage), nameof(IsProfilePage) })
                    OnPropertyChanged(p);
                _summaryFetchedAt = DateTime.MinValue;
            }
            var d = Application.Current?.Dispatcher;
            if (d is not null && !d.CheckAccess()) d.Invoke(Apply); else Apply();
        }

        /// <summary>
        /// Brings PeopleRows in line with the people service: removes rows of gone profiles, adds
        /// rows for new ones, copies names and folders, reorders to match, and clears a selection
        /// that no longer exists. Existing row instances are kept.
        /// </summary>
        private void RebuildPeopleRows()
        {
            var people = _people.People.ToList();
            // Iterates backwards so RemoveAt does not shift rows that have not been checked yet.
            for (var i = PeopleRows.Count - 1; i >= 0; i--)
                if (!people.Any(p => p.Id == PeopleRows[i].Id)) PeopleRows.RemoveAt(i);
            foreach (var p in people)
            {
                var id = p.Id;
                var row = PeopleRows.FirstOrDefault(r => r.Id == id);
                if (row is null)
                {
                    // Each callback captures the profile id, not the settings object, so it acts
                    // on the current profile when clicked.
                    row = new PersonRow(id,
                        () => Select(id),
                        () => AddPhone(id),
                        () => _ = OpenGalleryForAsync(id),
                        () => OpenFolder(_people.Find(id)?.Folder ?? ""),
                        () => PromptRenameProfile(id),
                        () => ConfirmRemoveProfile(id),
                        () => _ = ClearActivityAsync(id),
                        () => MoveProfile(id, _people.People.ToList().FindIndex(x => x.Id == id) - 1),
                        () => MoveProfile(id, _people.People.ToList().FindIndex(x => x.Id == id) + 1));
                    PeopleRows.Add(row);
                }
                row.Name = p.Name;
                row.Folder = p.Folder;
            }
            // Moves each row into its profile's position in turn; after the pass, row i belongs to
            // profile i.
            for (var i = 0; i < people.Count; i++)
            {
                var from = PeopleRows.ToList().FindIndex(r => r.Id == people[i].Id);
                if (from >= 0 && from != i) PeopleRows.Move(from, i);
            }
            // A selection whose profile was removed goes back to the overview.
            if (_selectedId is not null && !people.Any(p => p.Id == _selectedId)) Select(null);
        }

        /// <summary>
        /// Serves a cached non-null key unless a re-read is asked for. Otherwise it reads the key
        /// from the folder and stores the result, which may be null.
        /// </summary>
        private async Task<string?> KeyForAsync(PersonSettings p, bool reread = false)
        {
            if (!reread && _keys.TryGetValue(p.Id, out var cached) && cached is not null) return cached;
            var k = await _people.ReadFolderKeyAsync(p.Folder);
            _keys[p.Id] = k;
            return k;
        }

        /// <summary>
        /// Measures the profile's drive off the UI thread, loads its key, and with a key queries
        /// its local Hub for five things in parallel.
        /// </summary>
        private async Task<PersonState> ReadPersonAsync(PersonSettings p)
        {
            (long? free, long? total) = await Task.Run<(long?, long?)>(() =>
            {
                try
                {
                    var root = Path.GetPathRoot(p.Folder);
                    var d = string.IsNullOrEmpty(root) ? null : new DriveInfo(root);
                    // An unready drive, such as an unplugged external drive, gives null sizes
                    // instead of throwing.
                    return d is not null && d.IsReady ? (d.AvailableFreeSpace, d.TotalSize) : (null, null);
                }
                catch { return (null, null); }
            });
            var key = await KeyForAsync(p);
            // Without a key nothing can be asked of the Hub, so the state has no target and every
            // remote field is empty.
            if (key is null) return new PersonState(p, null, LibrarySummary.Unknown, null, null, null, null, free, total);
            // Every profile's Hub is reached on the loopback address at the profile's own port.
            var target = new HubTarget("127.0.0.1", p.Port, key);
            var summaryTask = _statusService.GetLibrarySummaryAsync(target);
            var phonesTask = _statusService.GetPairedPhonesAsync(target);
            var backupsTask = _statusService.GetRecentBackupsAsync(target);
            var damagedTask = _statusService.GetDamagedCopiesAsync(target);
            var previewTask = _statusService.GetPreviewPreparationAsync(target);
            // All five calls run together, and their results are read only after all have
            // completed.
            await Task.WhenAll(summaryTask, phonesTask, backupsTask, damagedTask, previewTask);
            return new PersonState(p, target, summaryTask.Result, phonesTask.Result, backupsTask.Result, damagedTask.Result, previewTask.Result, free, total);
        }

        /// <summary>
        /// Profile variant of phone removal; it goes to the profile's own Hub, and the text leaves
        /// out the access-key advice.
        /// </summary>
        private void ConfirmRemovePhone(PairedPhone p, HubTarget target)
            => ShowConfirm(
                Loc.F("Remove {0}?", p.Name),
                Loc.T("Its photos stay on this computer. Use this to clear out old entries, such as the ones left each time the Shutter Vault app is reinstalled. A phone that's still paired will reappear the next time it backs up."),
                Loc.T("Remove"), async () =>
                {
                    var ok = await _statusService.RemovePhoneAsync(p.Id, target);
                    if (ok) Tell(Loc.F("Removed {0}", p.Name)); else Warn(Loc.F("Couldn't remove {0}", p.Name));
                    _summaryFetchedAt = DateTime.MinValue;
                    await RefreshSummaryIfStaleAsync();
                });

        /// <summary>
        /// Profile variant of rename; the request goes to the Hub the phone belongs to.
        /// </summary>
        private void PromptRenamePhone(PairedPhone p, HubTarget target)
            => ShowPrompt(
                Loc.T("Name this phone"),
                Loc.F("A name helps you tell this phone from others. Leave it empty to use \"{0}\".", p.ReportedName),
                Loc.T("Save"), initial: p.HasCustomName ? p.Name : string.Empty,
                onConfirm: async name =>
                {
                    var ok = await _statusService.RenamePhoneAsync(p.Id, name, target);
                    if (!ok) Warn(Loc.F("Couldn't rename {0}", p.Name));
                    _summaryFetchedAt = DateTime.MinValue;
                    await RefreshSummaryIfStaleAsync();
                });

        /// <summary>
        /// Renames the profile only; the text says the folder keeps its name. Failures show as a
        /// warning.
        /// </summary>
        private void PromptRenameProfile(string id)
        {
            var p = _people.Find(id);
            if (p is null) return;
            ShowPrompt(Loc.T("Rename this profile"), Loc.T("The name used in the sidebar. The folder keeps its name."), Loc.T("Save"), initial: p.Name, onConfirm: async name =>
            {
                try { await _people.RenamePersonAsync(id, name); }
                catch (Exception ex) { Warn(Loc.T("Couldn't rename the profile."), ex.Message); }
            });
        }

        /// <summary>
        /// Refuses to remove the last profile and shows an OK-only notice instead. Otherwise it
        /// confirms, removes, refreshes rows and restarts an online service.
        /// </summary>
        private void ConfirmRemoveProfile(string id)
        {
            var p = _people.Find(id);
            if (p is null) return;
            if (_people.People.Count == 1)
            {
                ShowConfirm(Loc.T("Keep at least one profile"), Loc.T("The Hub needs one profile to back up into. Please add another profile first."), "OK", () => { });
                return;
            }
            ShowConfirm(string.IsNullOrWhiteSpace(p.Name) ? Loc.T("Remove this profile?") : Loc.F("Remove {0} profile?", PersonText.Possessive(p.Name)),
                Loc.F("Every phone that is paired with this profile will stop backing up to this computer.\n\nNothing is deleted. The folder and everything in it stay exactly where they are:\n{0}\n\n", p.Folder) +
                Loc.T("You can add the profile back by clicking Add a profile and choosing the folder listed above."),
                Loc.T("Remove Profile"), async () =>
                {
                    try
                    {
                        // Only the profile entry is removed; the text promises the folder stays.
                        await _people.RemovePersonAsync(id);
                        Tell(Loc.F("Removed {0} profile. The photos are still in the folder.", PersonText.Possessive(p.Name)));
                        OnPeopleChanged();
                        // The restart runs only when the service is online.
                        if (IsOnline) await RestartServerAsync();
                    }
                    catch (Exception ex) { Warn(Loc.T("Couldn't remove the profile."), ex.Message); }
                });
        }

        // Called once by the window after the first frame; shows the profile
        // question only while the Hub has nothing to link.
        public async void AskFirstProfileIfNeeded()
        {
            // Returns when a profile already exists or the dialog is already open. async void, so
            // failures are logged here.
            if (!NeedsFirstPerson || _askingFirst) return;
            _askingFirst = true;
            try
            {
                var line = await FirstPersonLineAsync();
                var win = new Views.FirstProfileWindow(_people, Settings.UploadDirectory, line, ConfirmFirstPersonAsync)
                {
                    Owner = OwnerWindow()
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The first profile question failed");
            }
            finally { _askingFirst = false; }
        }

        /// <summary>
        /// A new command is built on each get; it calls the same guarded method.
        /// </summary>
        public ICommand AskFirstProfileCommand => new RelayCommand(AskFirstProfileIfNeeded);

        /// <summary>Add the first profile and restart the Hub so the phone can
        /// reach its new Hub address. Null means it worked.</summary>
        private async Task<string?> ConfirmFirstPersonAsync(string name)
        {
            // The first profile takes the existing upload folder and the current access key, so
            // phones already paired can keep using them.
            var folder = Settings.UploadDirectory;
            // A problem with the name is returned before any disk or service work.
            var problem = _people.NameProblem(name);
            if (problem is not null) return problem;
            try
            {
                // The folder check runs off the UI thread, since the drive may be slow or missing.
                if (string.IsNullOrWhiteSpace(folder) || !await Task.Run(() => Directory.Exists(folder)))
                    return Loc.F("Couldn't find {0}. If it's on a drive that has been unplugged, plug it back in and try again.", folder ?? "");
                await _people.AddPersonAsync(name, folder!, Settings.ApiToken);
                OnPeopleChanged();
                await RestartServerAsync();
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Setting up the first profile failed");
                // An InvalidOperationException message is returned as it is; other errors are
                // wrapped with a lead-in.
                return ex is InvalidOperationException ? ex.Message : Loc.F("Couldn't set up the profile: {0}", ex.Message);
            }
        }

        /// <summary>The phone most recently seen backing up here, as one line
        /// for the first profile question.</summary>
        private async Task<string> FirstPersonLineAsync()
        {
            // A null list means the service could not be reached, and the line is left empty.
            var phones = await _statusService.GetPairedPhonesAsync();
            if (phones is null) return string.Empty;
            // Orders by last backup, then last seen; phones with neither sort last.
            var latest = phones.OrderByDescending(p => p.LastBackupAt ?? p.LastSeenAt ?? DateTime.MinValue).FirstOrDefault();
            return latest is null
                ? Loc.T("No phone has backed up here yet")
                : latest.LastBackupAt is { } when
                    ? Loc.F("{0} · last backup {1}", latest.Name, FolderChoiceViewModel.When(when))
                    : latest.Name;
        }

        /// <summary>
        /// Only a visible main window can own a dialog; otherwise the dialog has no owner.
        /// </summary>
        private Window? OwnerWindow()
        {
            var window = Application.Current?.MainWindow;
            return window?.IsVisible == true ? window : null;
        }

        /// <summary>
        /// Opens the add dialog; when a profile was added it refreshes rows and selects the new
        /// profile.
        /// </summary>
        private void AddProfile()
        {
            try
            {
                var win = new Views.AddProfileWindow(_people, _configService) { Owner = OwnerWindow() };
                win.ShowDialog();
                // Added is null when the dialog was closed without adding.
                if (win.Added is null) return;
                OnPeopleChanged();
                Select(win.Added.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Add a profile failed");
                Warn(Loc.T("Couldn't add the profile."), ex.Message);
            }
        }

        /// <summary>
        /// Resetting the stamp after the dialog makes the next tick show a newly paired phone.
        /// </summary>
        private void AddPhone(string id)
        {
            var p = _people.Find(id);
            if (p is null) return;
            new Views.AddPhoneWindow(_configService, _people, p) { Owner = OwnerWindow() }.ShowDialog();
            _summaryFetchedAt = DateTime.MinValue;
        }

        /// <summary>
        /// Uses the selected profile, else the only profile, else asks whose phone it is.
        /// Cancelling that question does nothing.
        /// </summary>
        private void ShowPairingQrForPeople()
        {
            var id = _selectedId ?? (_people.People.Count == 1 ? _people.People[0].Id : null);
            if (id is null)
            {
                var win = new Views.WhosePhoneWindow(PeopleRows) { Owner = OwnerWindow() };
                if (win.ShowDialog() != true) return;
                id = win.PickedId;
            }
            if (id is not null) AddPhone(id);
        }

        private async Task OpenGalleryForPeopleAsync()
        {
            // Uses the selected profile, or the first one when none is selected.
            var id = _selectedId ?? _people.People.FirstOrDefault()?.Id;
            if (id is not null) await OpenGalleryForAsync(id);
        }

        /// <summary>
        /// Polls the profile's /health on the loopback address every 500 ms for up to 12 seconds,
        /// then opens its gallery with the current language and, if a key exists, an escaped token.
        /// </summary>
        private async Task OpenGalleryForAsync(string personId)
        {
            try
            {
                var p = _people.Find(personId);
                if (p is null) return;
                var key = await KeyForAsync(p);
                var deadline = DateTime.UtcNow.AddSeconds(12);
                var up = false;
                while (!up && DateTime.UtcNow < deadline)
                {
                    // Each failed or refused probe counts as not up; probe errors are swallowed so
                    // the loop keeps trying until the deadline.
                    try { using var r = await _probe.GetAsync($"http://127.0.0.1:{p.Port}/health"); up = r.IsSuccessStatusCode; }
                    catch { }
                    if (!up) await Task.Delay(500);
                }
                if (!up) { Warn(Loc.T("Couldn't open your library. Is the drive plugged in?")); return; }
                // The token is added only when a key was found, and it is escaped for use in a
                // URL.
                Process.Start(new ProcessStartInfo(
                    $"http://127.0.0.1:{p.Port}/gallery?lang={Loc.Current}" +
                    (string.IsNullOrWhiteSpace(key) ? "" : "&token=" + Uri.EscapeDataString(key))
                ) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open a profile's gallery");
                Warn(Loc.T("Couldn't open your library."), ex.Message);
            }
        }

        /// <summary>
        /// Opens a folder in Explorer, warning when it does not exist; the trailing separator is
        /// trimmed and the path quoted.
        /// </summary>
        private void OpenFolder(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) { Warn(Loc.T("Couldn't open the folder. Is the drive plugged in?")); return; }
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.TrimEndingDirectorySeparator(dir) + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to open a folder"); Warn(Loc.T("Couldn't open the folder."), ex.Message); }
        }
    }
}
