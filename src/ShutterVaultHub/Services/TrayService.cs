/*
 * Shows the hub in the notification area and gives it a context menu. Initialize builds the icon,
 * which opens the main window on a single or double click, and a two-item short menu. Before each
 * opening, PrepareMenu swaps in a full menu built from the main window's view model, but only once
 * setup is finished. Chosen items come back as string keys through Run, which defers them to Act
 * on the dispatcher. Some actions set a twenty-second deadline in _sayUntil, and until it passes,
 * status messages heard through Hear are shown as balloons.
 */
using System.Drawing;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using WpfApplication = System.Windows.Application;
using ShutterVaultHub.Localization;
using ShutterVaultHub.ViewModels;
using ShutterVaultHub.Views;

namespace ShutterVaultHub.Services
{
    public class TrayService : ITrayService
    {
        private readonly ILogger<TrayService> _logger;
        private TaskbarIcon? _trayIcon;
        private TrayViewModel? _trayViewModel;
        private ContextMenu? _shortMenu;
        /// <summary>
        /// Created once on the first full opening and refilled on every later one, while _shortMenu
        /// stays the fallback.
        /// </summary>
        private ContextMenu? _fullMenu;
        private ResourceDictionary? _look;
        /// <summary>
        /// The view model whose StatusMessageAdded event already has a handler, so the same
        /// instance is never subscribed twice.
        /// </summary>
        private MainWindowViewModel? _heard;
        private bool _disposed;
        /// <summary>
        /// A UTC deadline; MinValue means no balloons until a tray action sets it.
        /// </summary>
        private DateTime _sayUntil = DateTime.MinValue;

        public TrayService(ILogger<TrayService> logger)
        {
            _logger = logger;
        }

        public void Initialize()
        {
            try
            {
                _trayViewModel = App.GetService<TrayViewModel>();

                // NoLeftClickDelay lets a single click act at once instead of waiting to see
                // whether a double click follows.
                _trayIcon = new TaskbarIcon
                {
                    ToolTipText = "Shutter Vault Hub",
                    DataContext = _trayViewModel!,
                    LeftClickCommand = _trayViewModel!.ShowMainWindowCommand,
                    NoLeftClickDelay = true,
                    DoubleClickCommand = _trayViewModel!.ShowMainWindowCommand
                };

                // Load the app's own icon from the package resources.
                try
                {
                    var iconUri = new Uri("pack://application:,,,/Assets/app-icon.ico", UriKind.Absolute);
                    var resourceInfo = WpfApplication.GetResourceStream(iconUri);
                    if (resourceInfo?.Stream == null)
                    {
                        _logger.LogError("Tray icon resource not found at {Uri} — tray will be blank", iconUri);
                    }
                    else
                    {
                        // The using disposes the resource stream once the Icon has been built from
                        // it.
                        using var iconStream = resourceInfo.Stream;
                        // Pick the frame at the system's small icon size so
                        // the tray doesn't have to scale a larger one down.
                        var size = (int)Math.Round(SystemParameters.SmallIconWidth);
                        _trayIcon.Icon = new Icon(iconStream, new System.Drawing.Size(size, size));
                    }
                }
                catch (Exception ex)
                {
                    // An icon failure is only logged, so the menu and click commands below are
                    // still set up.
                    _logger.LogError(ex, "Failed to load the tray icon — tray will be blank");
                }

                _shortMenu = new ContextMenu();
                var openItem = new MenuItem
                {
                    Header = TrayMenuText.OpenHub,
                    FontWeight = FontWeights.SemiBold,
                    Command = _trayViewModel!.ShowMainWindowCommand
                };
                var quitItem = new MenuItem
                {
                    Header = TrayMenuText.Quit,
                    Command = _trayViewModel!.ExitCommand
                };
                _shortMenu.Items.Add(openItem);
                _shortMenu.Items.Add(new Separator());
                _shortMenu.Items.Add(quitItem);
                // The handler re-reads the localized labels, so the short menu follows a language
                // change while the app runs.
                Loc.Changed += () =>
                {
                    openItem.Header = TrayMenuText.OpenHub;
                    quitItem.Header = TrayMenuText.Quit;
                };
                _trayIcon.ContextMenu = _shortMenu;
                // This runs before the menu is shown, so the ContextMenu assigned in PrepareMenu
                // is the one that appears.
                _trayIcon.PreviewTrayContextMenuOpen += (_, _) => PrepareMenu();

                _logger.LogInformation("Tray service initialized");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize tray service");
            }
        }

        // Rebuild the menu from where the hub stands each time it opens.
        // Until setup has been finished the short menu is all there is.
        private void PrepareMenu()
        {
            // After Dispose, or when Initialize failed before the icon existed, there is nothing
            // to prepare.
            if (_trayIcon == null) return;
            try
            {
                var config = App.GetService<IConfigurationService>();
                var vm = (App.GetService<ShutterVaultHub.Views.MainWindow>()).DataContext as MainWindowViewModel;
                // The short menu is used when the window's DataContext isn't the view model, there
                // is no settings file, or setup isn't completed.
                if (vm == null || !config.SettingsFileExists || !config.GetSettings().SetupCompleted)
                {
                    _trayIcon.ContextMenu = _shortMenu;
                    return;
                }

                // A snapshot for TrayMenuModel: server status (Unknown without server info), the
                // loading flag, each profile's id and name, and the two toggles.
                var state = new TrayMenuState
                {
                    Status = vm.ServerInfo?.Status ?? Models.ServerStatus.Unknown,
                    Busy = vm.IsLoading,
                    Profiles = vm.PeopleRows.Select(r => (r.Id, r.Name)).ToList(),
                    StartAtSignIn = vm.StartAtSignIn,
                    KeepAwake = vm.KeepAwakeWhenPluggedIn
                };
                _look ??= TrayMenuView.Look();
                _fullMenu ??= new ContextMenu();
                // Run is handed over as the callback, so every item reports back as a key string.
                TrayMenuView.Fill(_fullMenu, TrayMenuModel.Lines(state), Run, _look);
                _trayIcon.ContextMenu = _fullMenu;
            }
            catch (Exception ex)
            {
                // Any failure still leaves the right click with a working short menu.
                _logger.LogError(ex, "The tray menu couldn't be made; showing the short one");
                _trayIcon.ContextMenu = _shortMenu;
            }
        }

        // Act on the chosen item at background priority, after the menu
        // has finished closing.
        private void Run(string key)
        {
            // Without a dispatcher, for example during shutdown, the choice is dropped.
            var dispatcher = WpfApplication.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Exceptions are caught here because nothing else observes a BeginInvoke callback.
                try { Act(key); }
                catch (Exception ex) { _logger.LogError(ex, "Tray menu: {Key} failed", key); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void Act(string key)
        {
            // "open" and "quit" need only the tray view model, so they run before the main window
            // is resolved.
            if (_trayViewModel == null) return;
            switch (key)
            {
                case "open":
                    _trayViewModel.ShowMainWindowCommand.Execute(null);
                    return;
                case "quit":
                    _trayViewModel.ExitCommand.Execute(null);
                    return;
            }
            // Everything else acts on the data the window already holds.
            var window = App.GetService<ShutterVaultHub.Views.MainWindow>();
            if (window.DataContext is not MainWindowViewModel vm) return;
            Hear(vm);
            // Keys are a verb, optionally followed by an id after the first colon. "folder:p1"
            // gives verb "folder", id "p1" and the row whose Id is "p1". A plain "folder" gives a
            // null id and acts on the whole hub. An id that matches no row does nothing.
            var split = key.IndexOf(':');
            var verb = split < 0 ? key : key[..split];
            var id = split < 0 ? null : key[(split + 1)..];
            var profile = id == null ? null : vm.PeopleRows.FirstOrDefault(r => r.Id == id);
            switch (verb)
            {
                case "pair":
                    // Bring the window up so pairing is seen.
                    _trayViewModel.ShowMainWindowCommand.Execute(null);
                    // A null id shows the hub's pairing QR; otherwise the chosen profile adds a
                    // phone.
                    if (id == null) { vm.ShowPairingQrCommand.Execute(null); return; }
                    if (profile != null) profile.AddPhoneCommand.Execute(null);
                    return;
                case "photos":
                    // For the next 20 seconds, status messages the view model adds are shown as
                    // balloons.
                    _sayUntil = DateTime.UtcNow.AddSeconds(20);
                    if (id == null) { vm.OpenDashboardCommand.Execute(null); return; }
                    if (profile != null) profile.OpenGalleryCommand.Execute(null);
                    return;
                case "folder":
                    _sayUntil = DateTime.UtcNow.AddSeconds(20);
                    if (id == null) { vm.OpenStorageFolderCommand.Execute(null); return; }
                    if (profile != null) profile.OpenFolderCommand.Execute(null);
                    return;
                case "stop":
                    // CanExecute keeps a menu built earlier from running a command the view model
                    // currently refuses.
                    if (vm.StopServerCommand.CanExecute(null)) vm.StopServerCommand.Execute(null);
                    return;
                case "start":
                    if (vm.StartServerCommand.CanExecute(null)) vm.StartServerCommand.Execute(null);
                    return;
                case "startAuto":
                    _sayUntil = DateTime.UtcNow.AddSeconds(20);
                    // Flips the setting through the view model's property, the same way the
                    // window's own toggle would.
                    vm.StartAtSignIn = !vm.StartAtSignIn;
                    return;
                case "keepAwake":
                    vm.KeepAwakeWhenPluggedIn = !vm.KeepAwakeWhenPluggedIn;
                    return;
                case "updates":
                    _trayViewModel.ShowMainWindowCommand.Execute(null);
                    // The check is started only when the check button is visible, that is, in a
                    // state that offers checking.
                    window.ShowUpdates();
                    if (vm.Updates.CheckVisibility == Visibility.Visible)
                        vm.Updates.CheckCommand.Execute(null);
                    return;
            }
        }

        // Subscribe once per view model; status messages that arrive shortly
        // after a tray action are shown as balloons.
        private void Hear(MainWindowViewModel vm)
        {
            if (ReferenceEquals(_heard, vm)) return;
            _heard = vm;
            vm.StatusMessageAdded += message =>
            {
                // The clock is read when the message arrives, so anything after the deadline is
                // ignored.
                if (DateTime.UtcNow < _sayUntil) ShowNotification("Shutter Vault Hub", message);
            };
        }

        public void ShowNotification(string title, string message)
        {
            try
            {
                // With no icon, either before Initialize succeeded or after Dispose, nothing is
                // shown.
                _trayIcon?.ShowBalloonTip(title, message, BalloonIcon.Info);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to show notification");
            }
        }

        public void Dispose()
        {
            // A second call returns here, and the field is cleared before disposing so PrepareMenu
            // and ShowNotification see null.
            if (_disposed) return;
            _disposed = true;
            var icon = _trayIcon;
            _trayIcon = null;
            if (icon == null) return;

            var dispatcher = WpfApplication.Current?.Dispatcher;
            // The icon is disposed on the dispatcher thread, and Invoke waits for it; errors
            // during disposal are swallowed.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => { try { icon.Dispose(); } catch { } });
            }
            else
            {
                try { icon.Dispose(); } catch { }
            }
        }
    }
}
