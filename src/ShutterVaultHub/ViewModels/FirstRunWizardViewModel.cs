/*
 * A five-step first-run wizard: welcome, storage (a person's name and folder), connect (firewall
 * and backup service), pairing (a phone QR code) and finish. GoNextAsync checks the current step,
 * raises CurrentStep, then runs OnStepEnteredAsync for the step just entered. Entering Connect
 * creates or updates the person, adopts the folder's access key, checks Windows Firewall and may
 * start the service. Entering Pairing builds the pairing URLs and the QR code. IsBusy is the
 * shared gate: the commands' CanExecute checks read it, and each change of IsBusy asks WPF to
 * query them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using ShutterVaultHub.Commands;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShutterVaultHub.ViewModels
{
    public class FirstRunWizardViewModel : BaseViewModel
    {
        /// <summary>
        /// The steps are consecutive from zero, so CurrentStep++ and CurrentStep-- move between
        /// them. StepIndicatorText shows CurrentStep + 1 of StepFinish + 1; on StepPairing it reads
        /// "Step 4 of 5".
        /// </summary>
        public const int StepWelcome = 0;
        public const int StepStorage = 1;
        public const int StepConnect = 2;
        public const int StepPairing = 3;
        public const int StepFinish = 4;

        private const int LastStep = StepFinish;

        private readonly ILogger<FirstRunWizardViewModel> _logger;
        private readonly IConfigurationService _configService;
        private readonly IProcessManagerService _processManager;
        private readonly IFirewallService _firewallService;
        private readonly IServerStatusService _statusService;
        private readonly IPeopleService _people;
        /// <summary>
        /// Id of the person this wizard adopted or created, or null until one exists.
        /// EnsurePersonAsync replaces it when it has to remake the person for a new folder.
        /// </summary>
        private string? _createdPersonId;
        private string _personName = string.Empty;
        /// <summary>
        /// Pairing view for the current person. ShowPairAsync disposes the old one before replacing
        /// it, and FinishAsync disposes it on close.
        /// </summary>
        private PairWaitViewModel? _pair;
        private bool _showPairSetUp;

        public event EventHandler? RequestClose;

        public FirstRunWizardViewModel(
            ILogger<FirstRunWizardViewModel> logger,
            IConfigurationService configService,
            IProcessManagerService processManager,
            IFirewallService firewallService,
            IServerStatusService statusService,
            IPeopleService people)
        {
            _logger = logger;
            _configService = configService;
            _processManager = processManager;
            _firewallService = firewallService;
            _statusService = statusService;
            _people = people;

            // A saved port of zero or less falls back to 3000. A null saved token becomes an empty
            // string, so ApiToken is never null.
            var settings = _configService.GetSettings();
            _port = settings.Port > 0 ? settings.Port : 3000;
            _apiToken = settings.ApiToken ?? string.Empty;

            // A first run may already have a person (an upgrade from the single-folder
            // version). Carry their name and folder into the Put photos step.
            var existing = _people.People.FirstOrDefault();
            // Only the first existing person is carried over; any others are left as they are.
            _createdPersonId = existing?.Id;
            Folder = new FolderChoiceViewModel(_people, _createdPersonId);
            // StorageFolder is derived from Folder, so it needs its own notice. Requerying
            // commands lets Next re-read Folder.IsReady.
            Folder.Changed += (_, __) =>
            {
                OnPropertyChanged(nameof(StorageFolder));
                CommandManager.InvalidateRequerySuggested();
            };
            if (existing != null)
            {
                _personName = existing.Name;
                Folder.Name = existing.Name;
                Folder.SetFolder(existing.Folder, byUser: true);
            }

            // Back is off on the Welcome step and while work is running.
            BackCommand = new RelayCommand(GoBack, () => CurrentStep > StepWelcome && !IsBusy);
            // Next is blocked while busy, on Connect until the service process has started, and on
            // Storage until the folder is ready. _serverStarted is a plain field, so the button
            // only refreshes when IsBusy changes afterwards and requeries commands.
            NextCommand = new RelayCommand(
                async () => await GoNextAsync(),
                () => !IsBusy
                    && (CurrentStep != StepConnect || _serverStarted)
                    && (CurrentStep != StepStorage || Folder.IsReady));
            BrowseStorageFolderCommand = new RelayCommand(BrowseStorageFolder);
            OpenFirewallCommand = new RelayCommand(async () => await AllowAndStartAsync(), () => !IsBusy);
            CopyTokenCommand = new RelayCommand(CopyToken);
            StartServerCommand = new RelayCommand(async () => await StartServerSequenceAsync(), () => !IsBusy);
            // Skip only opens the confirmation. ConfirmSkipCommand does the actual skip, and
            // AllowFromDialogCommand closes the confirmation and takes the Allow path instead.
            SkipFirewallCommand = new RelayCommand(() => ShowSkipConfirm = true, () => !IsBusy);
            ConfirmSkipCommand = new RelayCommand(async () => await ContinueWithoutFirewallAsync());
            AllowFromDialogCommand = new RelayCommand(async () =>
            {
                ShowSkipConfirm = false;
                await AllowAndStartAsync();
            });
        }

        public ICommand BackCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand BrowseStorageFolderCommand { get; }

        /// <summary>The Put photos step: name a person and give them a folder.</summary>
        public FolderChoiceViewModel Folder { get; }

        public string PersonName
        {
            get => _personName;
            set
            {
                // SetProperty reports whether the value changed. Only a real change is copied to
                // Folder.Name and refreshes NameProblem.
                if (SetProperty(ref _personName, value))
                {
                    Folder.Name = value;
                    OnPropertyChanged(nameof(NameProblem));
                }
            }
        }

        /// <summary>
        /// A blank name gives an empty string rather than a problem text. The people service is
        /// only asked once something has been typed.
        /// </summary>
        public string? NameProblem
            => string.IsNullOrWhiteSpace(PersonName)
                ? string.Empty
                : _people.NameProblem(PersonName, _createdPersonId) ?? string.Empty;

        /// <summary>
        /// The folder the person will use wins over the one shown in the picker when both are set.
        /// </summary>
        public string StorageFolder => Folder.UseFolder ?? Folder.Folder;

        /// <summary>The pairing QR for this person, once the folder is chosen.</summary>
        public PairWaitViewModel? Pair
        {
            get => _pair;
            private set
            {
                // There is no equality check here, so every assignment raises both notices, even
                // an assignment of null.
                _pair = value;
                OnPropertyChanged(nameof(Pair));
                OnPropertyChanged(nameof(ShowPairCode));
            }
        }

        /// <summary>A library that is already set up pairs at once, so the step shows that
        /// instead of a code nobody needs to scan.</summary>
        public bool ShowPairSetUp
        {
            get => _showPairSetUp;
            private set
            {
                // ShowPairCode depends on both this value and Pair, so each setter raises its
                // notice.
                if (SetProperty(ref _showPairSetUp, value)) OnPropertyChanged(nameof(ShowPairCode));
            }
        }

        public bool ShowPairCode => !ShowPairSetUp && Pair != null;

        /// <summary>
        /// The name is trimmed, so surrounding spaces don't show up in the possessive.
        /// </summary>
        public string PairSetUpTitle => Loc.F("{0} profile is set up", PersonText.Possessive(PersonName.Trim()));

        public string PairSetUpBody
        {
            get
            {
                // With no known phone name, the text stays generic instead of naming a device.
                var phone = Folder.ExistingPhoneName;
                return phone == null
                    ? Loc.T("A phone that was already backing up to this folder carries on by itself. No need to scan.")
                    : Loc.F("{0} {1} was already backing up to this folder, so it carries on by itself. No need to scan.", PersonText.Possessive(PersonName.Trim()), phone);
            }
        }

        private async Task ShowPairAsync()
        {
            // Without a stored person there is nothing to pair with, so the step shows neither a
            // code nor the set-up message.
            var person = _createdPersonId == null ? null : _people.Find(_createdPersonId);
            if (person == null) return;
            // The name may have changed since the step was last shown, so both texts are read
            // again.
            OnPropertyChanged(nameof(PairSetUpTitle));
            OnPropertyChanged(nameof(PairSetUpBody));

            // A phone already backing up here carries on by itself; a code the wizard shows
            // nobody scans.
            if (Folder.HasExistingPhones && Pair == null)
            {
                ShowPairSetUp = true;
                return;
            }
            ShowPairSetUp = false;
            // The previous pairing view is disposed before a new one takes its place.
            Pair?.Dispose();

            Pair = new PairWaitViewModel(_configService, _people, person,
                Loc.F("Scan this to pair with {0} profile", PersonText.Possessive(person.Name)));
            await Pair.StartAsync();
        }

        /// <summary>
        /// Create the person on the Put photos step, or update the one already made if the
        /// user has come back and changed the name or folder.
        /// </summary>
        private async Task<string> EnsurePersonAsync()
        {
            // The name is trimmed, so a rename that only adds spaces does not count as a change.
            var name = PersonName.Trim();
            // The message of this exception is shown as it stands by OnStepEnteredAsync, which
            // then sends the user back to Storage.
            var folder = Folder.UseFolder ?? throw new InvalidOperationException(Loc.T("Choose a folder."));
            var existing = _createdPersonId == null ? null : _people.Find(_createdPersonId);

            // A person is tied to their folder. A new folder removes the old person and adds a new
            // one, while a new name alone is a rename.
            if (existing != null && !PeopleService.SameFolder(existing.Folder, folder))
            {
                await _people.RemovePersonAsync(existing.Id);
                existing = null;
            }

            if (existing == null)
            {
                // This is true when an id existed before: either the person was removed just
                // above, or the stored id no longer matched anyone.
                var remade = _createdPersonId != null;
                var created = await _people.AddPersonAsync(name, folder);
                _createdPersonId = created.Id;
                existing = created;
                // The server reads the libraries file as it starts: one started for the old folder is restarted.
                if (remade && (await _processManager.GetServerStatusAsync()).Status == ServerStatus.Online)
                    await _processManager.RestartServerAsync();
            }
            else if (!string.Equals(existing.Name, name, StringComparison.Ordinal))
            {
                await _people.RenamePersonAsync(existing.Id, name);
            }

            // The folder's key is returned. The caller adopts it only when it is not blank.
            return await _people.ReadFolderKeyAsync(existing.Folder);
        }

        public ICommand OpenFirewallCommand { get; }
        public ICommand CopyTokenCommand { get; }
        public ICommand StartServerCommand { get; }
        public ICommand SkipFirewallCommand { get; }
        public ICommand ConfirmSkipCommand { get; }
        public ICommand AllowFromDialogCommand { get; }

        public int CurrentStep
        {
            get => _currentStep;
            private set
            {
                // The button text, step indicator and skip link all depend on the step, so they
                // are refreshed only on a real change.
                if (SetProperty(ref _currentStep, value))
                {
                    OnPropertyChanged(nameof(NextButtonText));
                    OnPropertyChanged(nameof(StepIndicatorText));
                    OnPropertyChanged(nameof(ShowSkipLink));
                }
            }
        }

        public string NextButtonText => CurrentStep == StepFinish ? Loc.T("Finish") : Loc.T("Next");

        public string StepIndicatorText =>
            Loc.F("Step {0} of {1}", CurrentStep + 1, StepFinish + 1);

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Most commands' CanExecute read IsBusy, so any change asks WPF to requery them.
                // This is also how Next notices _serverStarted.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(ShowSkipLink));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private int _currentStep;
        private bool _isBusy;
        private int _port;
        private string _apiToken;
        private string _firewallStatusText = string.Empty;
        private string _tokenStatusText = string.Empty;
        private string _serverStatusText = Loc.T("The backup service hasn't started yet.");
        private bool _serverHealthy;
        private bool _showRetry;
        private bool _firewallAllowed;
        private bool _showSkipConfirm;
        private bool _serverStartAttempted;
        private bool _serverStarted;
        private string? _tokenFromFolder;

        public int Port
        {
            get => _port;
            set => SetProperty(ref _port, value);
        }

        public string FirewallStatusText
        {
            get => _firewallStatusText;
            private set => SetProperty(ref _firewallStatusText, value);
        }

        public string ApiToken
        {
            get => _apiToken;
            private set
            {
                if (SetProperty(ref _apiToken, value))
                {
                    OnPropertyChanged(nameof(PairToken));
                }
            }
        }

        public string TokenStatusText
        {
            get => _tokenStatusText;
            private set => SetProperty(ref _tokenStatusText, value);
        }

        public string ServerStatusText
        {
            get => _serverStatusText;
            private set => SetProperty(ref _serverStatusText, value);
        }

        public bool ServerHealthy
        {
            get => _serverHealthy;
            private set => SetProperty(ref _serverHealthy, value);
        }

        public bool ShowRetry
        {
            get => _showRetry;
            private set => SetProperty(ref _showRetry, value);
        }

        public bool FirewallAllowed
        {
            get => _firewallAllowed;
            private set
            {
                if (SetProperty(ref _firewallAllowed, value))
                {
                    OnPropertyChanged(nameof(NeedsFirewall));
                    OnPropertyChanged(nameof(NextButtonText));
                    OnPropertyChanged(nameof(ShowSkipLink));
                }
            }
        }

        /// <summary>
        /// This reads the field directly. FirewallAllowed's setter raises NeedsFirewall's notice
        /// for that reason.
        /// </summary>
        public bool NeedsFirewall => !_firewallAllowed;

        /// <summary>Skip only shows on a problem.</summary>
        public bool ShowSkipLink => CurrentStep == StepConnect && NeedsFirewall && !IsBusy && FirewallView == "closed";

        /// <summary>
        /// The firewall view starts as "checking". RefreshFirewallStatusAsync moves it to "open" or
        /// "closed", and the skip link can only appear on "closed".
        /// </summary>
        private string _firewallView = "checking";
        /// <summary>Which part of the firewall step shows: "checking", "closed" (something to
        /// fix) or "open" (it stays out of the way).</summary>
        public string FirewallView
        {
            get => _firewallView;
            private set { if (SetProperty(ref _firewallView, value)) OnPropertyChanged(nameof(ShowSkipLink)); }
        }

        public bool ShowSkipConfirm
        {
            get => _showSkipConfirm;
            private set => SetProperty(ref _showSkipConfirm, value);
        }

        private string _pairUrl = string.Empty;
        public string PairUrl
        {
            get => _pairUrl;
            private set => SetProperty(ref _pairUrl, value);
        }

        /// <summary>The same token encoded into the Pair step's QR code.</summary>
        public string PairToken => ApiToken;

        private string _pairUrls = string.Empty;
        public string PairUrls
        {
            get => _pairUrls;
            private set => SetProperty(ref _pairUrls, value);
        }

        /// <summary>
        /// Captured once at construction. A key file created before this moment marks a library
        /// that existed before setup began.
        /// </summary>
        private readonly DateTime _setupStartedUtc = DateTime.UtcNow;

        private void GoBack()
        {
            if (CurrentStep > StepWelcome)
            {
                CurrentStep--;
            }
        }

        private async Task GoNextAsync()
        {
            try
            {
                // On the last step, Next saves and closes without any step check.
                if (CurrentStep == StepFinish)
                {
                    await FinishAsync();
                    return;
                }

                if (!ValidateCurrentStep())
                {
                    return;
                }

                // Leaving Connect only needs the service process to have started; it does not need
                // a healthy response.
                if (CurrentStep == StepConnect && !await ReadyToLeaveConnectAsync())
                {
                    return;
                }

                CurrentStep++;

                // Yielding at background priority lets the new step draw before its slower work
                // begins.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                await OnStepEnteredAsync(CurrentStep);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The user sees no message and stays wherever
                // CurrentStep was left.
                _logger.LogError(ex, "Wizard navigation failed");
            }
        }

        private bool ValidateCurrentStep()
        {
            if (CurrentStep == StepStorage && !Folder.IsReady)
            {
                return false;
            }
            return true;
        }

        private static string PublicNetworkNote =>
            Loc.T("Windows has this network set to Public, so phones can't connect to it. In Windows Settings > Network & internet, set your home network to Private.");

        private async Task RefreshFirewallStatusAsync()
        {
            try
            {
                var exePath = _processManager.NodeExecutableFullPath;
                // With no executable path there is nothing to check, so the firewall counts as
                // allowed.
                if (exePath == null)
                {
                    FirewallAllowed = true;
                    return;
                }

                var port = Port;
                // The firewall check runs on a worker thread so the window stays responsive.
                var check = await Task.Run(() => _firewallService.CheckAppAccessAsync(exePath, port));
                // Both conditions must hold. A public network overrides the access result, so the
                // public-network note wins over any blocked or unknown text.
                FirewallAllowed = check.Access == FirewallAccess.Allowed && !check.OnPublicNetwork;
                FirewallStatusText = check.OnPublicNetwork ? PublicNetworkNote
                    : check.Access switch
                    {
                        FirewallAccess.Allowed => string.Empty,
                        FirewallAccess.Blocked => Loc.T("Windows Firewall is blocking Shutter Vault Hub, usually because a Windows prompt was cancelled. Click Allow and start to fix it."),
                        FirewallAccess.Unknown => Loc.T("Couldn't check Windows Firewall. Click Allow and start to make sure Shutter Vault Hub is allowed."),
                        _ => string.Empty,
                    };
                // If the check throws, FirewallAllowed and FirewallView keep their previous
                // values.
                FirewallView = FirewallAllowed ? "open" : "closed";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not check the firewall");
            }
        }

        private async Task AllowAndStartAsync()
        {
            // This guard stops a second click from starting a second prompt.
            if (IsBusy) return;
            var exePath = _processManager.NodeExecutableFullPath;
            IsBusy = true;
            try
            {
                // The Windows prompt only appears when there is an executable to allow and access
                // is not already granted.
                if (exePath != null && !FirewallAllowed)
                {
                    FirewallStatusText = Loc.T("Waiting for you to confirm in the Windows prompt…");
                    var dispatcher = System.Windows.Application.Current.Dispatcher;
                    // The progress callback may run off the UI thread, so the status text is set
                    // through the dispatcher.
                    var ok = await Task.Run(() => _firewallService.AllowAppAsync(exePath,
                        () => dispatcher.BeginInvoke(() => FirewallStatusText = Loc.T("Opening the firewall for Shutter Vault Hub…"))));
                    if (!ok)
                    {
                        FirewallStatusText = Loc.T("Windows Firewall wasn't changed. Click Open the firewall for Shutter Vault Hub to try again.");
                        return;
                    }
                    // The view is set to "open" first, but the refresh below can turn it back to
                    // "closed", for example on a public network.
                    FirewallView = "open";
                    await RefreshFirewallStatusAsync();
                    // A network that is still public or blocked stops here without starting the
                    // service.
                    if (!FirewallAllowed) return;
                }
                // An already healthy service is not restarted.
                if (!ServerHealthy)
                {
                    await StartServerCoreAsync();
                }
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// This wraps a field in a Task, so it finishes at once.
        /// </summary>
        private Task<bool> ReadyToLeaveConnectAsync() => Task.FromResult(_serverStarted);

        private async Task ContinueWithoutFirewallAsync()
        {
            ShowSkipConfirm = false;
            // StartServerSequenceAsync does nothing while IsBusy is set, in which case
            // _serverStarted decides alone.
            if (!ServerHealthy)
            {
                await StartServerSequenceAsync();
            }
            if (!_serverStarted) return;
            // Unlike GoNextAsync, this skips the dispatcher yield and goes straight to the next
            // step's work.
            CurrentStep++;
            await OnStepEnteredAsync(CurrentStep);
        }

        /// <summary>
        /// A library that already has a key keeps it: phones pair with what is in the
        /// folder, and rewriting it would quietly unpair them.
        /// </summary>
        private string? ReadLibraryAccessKey(string? folder, out string? keyFile)
        {
            // keyFile stays null unless some candidate gives a non-blank key.
            keyFile = null;
            if (string.IsNullOrWhiteSpace(folder)) return null;

            // The candidates are checked in this order, and the first file with a non-blank
            // apiToken wins.
            foreach (var candidate in new[]
            {
                Path.Combine(folder, ".shuttervault", "server-secrets.json"),
                Path.Combine(folder, ".homevault", "server-secrets.json"),
                Path.Combine(folder, "server-secrets.json"),
            })
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    // A file that can't be read or parsed is logged, and the next candidate is
                    // tried.
                    var json = JObject.Parse(File.ReadAllText(candidate));
                    var key = json.Value<string>("apiToken");
                    if (!string.IsNullOrWhiteSpace(key)) { keyFile = candidate; return key; }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not read the access key stored with {Path}", candidate); }
            }
            return null;
        }

        private async Task OnStepEnteredAsync(int step)
        {
            switch (step)
            {
                case StepConnect:
                    // The key itself is ignored here. Only keyFile is used, to tell whether a
                    // library was already in the folder.
                    ReadLibraryAccessKey(StorageFolder, out string? keyFile);
                    // Example: a key file created last year is older than _setupStartedUtc, so
                    // existedBefore is true and the reuse note is shown. A missing file gives
                    // false.
                    var existedBefore = keyFile != null && File.GetCreationTimeUtc(keyFile) < _setupStartedUtc;
                    try
                    {
                        IsBusy = true;
                        var reusedKey = await EnsurePersonAsync();
                        // A blank key leaves ApiToken as loaded from settings.
                        if (!string.IsNullOrWhiteSpace(reusedKey))
                        {
                            ApiToken = reusedKey;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Could not add the person");
                        // An InvalidOperationException message, such as "Choose a folder." from
                        // EnsurePersonAsync, is shown as it stands. Other errors get a prefix.
                        ServerStatusText = ex is InvalidOperationException ? ex.Message : Loc.F("Couldn't set up that folder: {0}", ex.Message);
                        // They cannot carry on without a folder, so put them back.
                        IsBusy = false;
                        CurrentStep = StepStorage;
                        return;
                    }
                    finally { IsBusy = false; }

                    // Any earlier note, such as "Access key copied.", is cleared when the folder
                    // has no older library.
                    TokenStatusText = existedBefore
                        ? Loc.T("This folder already has a Shutter Vault library, so Shutter Vault Hub is using its existing access key. Phones paired with it stay paired.")
                        : string.Empty;
                    IsBusy = true;
                    // The view goes back to "checking" while the check runs, so the skip link
                    // stays hidden.
                    FirewallView = "checking";
                    FirewallStatusText = Loc.T("Checking your current Windows Firewall settings…");
                    try { await RefreshFirewallStatusAsync(); } finally { IsBusy = false; }
                    // When access is already granted, the service starts automatically. Otherwise
                    // the user has to choose Allow and start, or Skip.
                    if (FirewallAllowed)
                    {
                        FirewallStatusText = Loc.T("Shutter Vault Hub is already allowed through Windows Firewall.");
                        if (!ServerHealthy) await StartServerSequenceAsync();
                    }
                    break;

                case StepPairing:
                    // Pairing URLs are computed before the QR view is built.
                    UpdatePairingInfo();
                    await ShowPairAsync();
                    break;
            }
        }

        private void BrowseStorageFolder()
        {
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = Loc.T("Choose where to keep your photos and videos"),
                };

                // A starting directory is only set when the current folder still exists.
                if (!string.IsNullOrWhiteSpace(StorageFolder) && Directory.Exists(StorageFolder))
                {
                    dialog.InitialDirectory = StorageFolder;
                }

                if (dialog.ShowDialog() == true)
                {
                    Folder.SetFolder(dialog.FolderName, byUser: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to browse storage folder");
            }
        }

        private void CopyToken()
        {
            try
            {
                // A clipboard failure shows its message in the token status instead of throwing.
                Clipboard.SetText(ApiToken);
                TokenStatusText = Loc.T("Access key copied.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to copy token");
                TokenStatusText = Loc.F("Couldn't copy the access key: {0}", ex.Message);
            }
        }

        private async Task StartServerSequenceAsync()
        {
            // This returns without doing anything while another operation holds IsBusy.
            if (IsBusy) return;
            IsBusy = true;
            try { await StartServerCoreAsync(); }
            finally { IsBusy = false; }
        }

        private async Task StartServerCoreAsync()
        {
            try
            {
                // The flags are reset first, so any failure below leaves _serverStarted and
                // ServerHealthy false.
                _serverStartAttempted = true;
                _serverStarted = false;
                ServerHealthy = false;
                ShowRetry = false;
                ServerStatusText = Loc.T("Saving your settings…");

                // Settings are saved without marking setup complete. Only FinishAsync sets that
                // flag.
                await PersistSettingsAsync(setupCompleted: false);

                var settings = _configService.GetSettings();
                // The environment file gets the port from this wizard, plus the upload directory
                // and host just saved.
                await _configService.UpdateEnvironmentFileAsync(Port, settings.UploadDirectory, settings.Host);

                ServerStatusText = Loc.T("Starting the backup service…");
                // When the start fails, the user sees the process manager's last error, or
                // "unknown error" if there is none.
                if (!await _processManager.StartServerAsync())
                {
                    ServerStatusText = Loc.F("The backup service didn't start: {0}",
                        _processManager.LastErrorMessage ?? Loc.T("unknown error"));
                    ShowRetry = true;
                    return;
                }
                // Started is recorded before the health check, so Next opens even if the service
                // never answers.
                _serverStarted = true;

                ServerStatusText = Loc.T("Started. Checking that it responds…");
                var healthy = false;
                // There are up to ten checks, with a one-second pause after each failure. Healthy
                // on the third try means about two seconds of waiting; ten failures mean about
                // ten.
                for (var i = 0; i < 10 && !healthy; i++)
                {
                    healthy = await _statusService.IsServerReachableAsync();
                    if (!healthy) await Task.Delay(1000);
                }

                ServerHealthy = healthy;
                // Retry is offered whenever the service did not answer in time, even though it
                // started.
                ShowRetry = !healthy;
                ServerStatusText = healthy
                    ? string.Empty
                    : Loc.T("The backup service started but isn't responding yet. You can continue; the main window shows when it's ready.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Wizard server start failed");
                ServerStatusText = Loc.F("The backup service didn't start: {0}", ex.Message);
                ShowRetry = true;
            }
        }

        private void UpdatePairingInfo()
        {
            try
            {
                // The LAN IPv4 address is used when there is one; otherwise the host comes from
                // GetConnectHost.
                var host = _configService.GetLanIPv4();
                if (string.IsNullOrWhiteSpace(host))
                {
                    host = _configService.GetConnectHost();
                }
                PairUrl = $"http://{host}:{Port}";

                var others = new List<string>();
                foreach (var ip in _configService.GetAllLanIPv4())
                {
                    var candidate = $"http://{ip}:{Port}";
                    if (!string.Equals(candidate, PairUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        others.Add(candidate);
                    }
                }
                PairUrls = string.Join(",", others);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to compute pairing URL");
            }
        }

        public bool KeepAwakeWhenPluggedIn
        {
            // The value is read from the settings object on each get, not cached here.
            get => _configService.GetSettings().KeepAwakeWhenPluggedIn;
            set
            {
                var settings = _configService.GetSettings();
                // Setting the current value again does nothing and saves nothing.
                if (settings.KeepAwakeWhenPluggedIn == value) return;
                settings.KeepAwakeWhenPluggedIn = value;
                OnPropertyChanged(nameof(KeepAwakeWhenPluggedIn));
                // The save is not awaited. SaveKeepAwakeAsync logs its own failures.
                _ = SaveKeepAwakeAsync(settings);
            }
        }

        private async Task SaveKeepAwakeAsync(AppSettings settings)
        {
            try
            {
                await _configService.SaveSettingsAsync(settings);
                // The flag is written only after the settings save succeeds.
                _configService.WriteKeepAwakeFlag();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Couldn't save Keep this computer awake"); }
        }

        public string KeepAwakeSwitchText => KeepAwakeText.Switch;
        public string KeepAwakeNote => KeepAwakeText.Note(KeepAwake.HasBattery());

        private async Task PersistSettingsAsync(bool setupCompleted)
        {
            var settings = _configService.GetSettings();
            settings.Port = Port;

            // The storage folder belongs to the person now. These fields are the default the
            // server console and the old single-folder views still read.
            if (!_people.HasPeople)
            {
                // These defaults are only written while there are no people yet.
                settings.UploadDirectory = StorageFolder;
                // A blank ApiToken keeps the token already saved.
                settings.ApiToken = string.IsNullOrWhiteSpace(ApiToken) ? settings.ApiToken : ApiToken;
            }

            if (string.IsNullOrWhiteSpace(settings.Host) ||
                settings.Host == "127.0.0.1" ||
                string.Equals(settings.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                settings.Host = "0.0.0.0";
            }

            // False leaves SetupCompleted as it was, so saving here never clears it.
            if (setupCompleted)
            {
                settings.SetupCompleted = true;
            }

            await _configService.SaveSettingsAsync(settings);
        }

        /// <summary>
        /// A failed save is logged, and the wizard still disposes the pairing view and asks to
        /// close.
        /// </summary>
        private async Task FinishAsync()
        {
            try
            {
                IsBusy = true;
                await PersistSettingsAsync(setupCompleted: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist wizard settings");
            }
            finally
            {
                IsBusy = false;
            }
            Pair?.Dispose();
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

    }
}
