/*
 * Backs the tray icon's menu. Each menu command wraps a private handler. Start, stop and restart
 * show a notification before and after awaiting the process manager, and turn both a false result
 * and an exception into the same failure notification, logging the exception. The dashboard item
 * opens the gallery address through the shell. Settings only brings up the main window, and exit
 * waits at most ten seconds for the backup service to stop before shutting the application down.
 */
using ShutterVaultHub.Localization;

namespace ShutterVaultHub.ViewModels;

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Commands;
using Microsoft.Extensions.Logging;
using Services;
using Views;

/// <summary>
/// ViewModel for the system tray icon and menu
/// </summary>
public class TrayViewModel : BaseViewModel
{
    private readonly ILogger<TrayViewModel> _logger;
    private readonly IProcessManagerService _processManager;
    private readonly IConfigurationService _configService;
    private readonly ITrayService _trayService;

    /// <summary>Gets the show main window command</summary>
    public ICommand ShowMainWindowCommand { get; }
    /// <summary>Gets the start server command</summary>
    public ICommand StartServerCommand { get; }
    /// <summary>Gets the stop server command</summary>
    public ICommand StopServerCommand { get; }
    /// <summary>Gets the restart server command</summary>
    public ICommand RestartServerCommand { get; }
    /// <summary>Gets the open dashboard command</summary>
    public ICommand OpenDashboardCommand { get; }
    /// <summary>Gets the show settings command</summary>
    public ICommand ShowSettingsCommand { get; }
    /// <summary>Gets the exit command</summary>
    public ICommand ExitCommand { get; }

    public TrayViewModel(
        ILogger<TrayViewModel> logger,
        IProcessManagerService processManager,
        IConfigurationService configService,
        ITrayService trayService)
    {
        _logger = logger;
        _processManager = processManager;
        _configService = configService;
        _trayService = trayService;

        ShowMainWindowCommand = new RelayCommand(ShowMainWindow);
        // The start, stop and restart handlers each catch their own exceptions, so nothing escapes
        // through these async lambdas.
        StartServerCommand = new RelayCommand(async () => await StartServerAsync());
        StopServerCommand = new RelayCommand(async () => await StopServerAsync());
        RestartServerCommand = new RelayCommand(async () => await RestartServerAsync());
        OpenDashboardCommand = new RelayCommand(OpenDashboard);
        ShowSettingsCommand = new RelayCommand(ShowSettings);
        ExitCommand = new RelayCommand(ExitApplication);
    }

    private void ShowMainWindow()
    {
        try
        {
            // Any failure while resolving or showing the window is logged and the tray stays as it
            // is.
            var mainWindow = App.GetService<MainWindow>();
            mainWindow.Show();
            // The window is restored from minimized before Activate, so it comes forward at normal
            // size.
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show main window");
        }
    }

    private async Task StartServerAsync()
    {
        try
        {
            _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("Starting the backup service…"));

            // A false result and a thrown exception both end in the same "didn't start"
            // notification; only the exception is logged.
            var started = await _processManager.StartServerAsync();

            _trayService.ShowNotification(
                Loc.T("Shutter Vault Hub"),
                started
                    ? Loc.T("The backup service is running.")
                    : Loc.T("The backup service didn't start. Open Shutter Vault Hub for details."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start server from tray");
            _trayService.ShowNotification(
                Loc.T("Shutter Vault Hub"),
                Loc.T("The backup service didn't start. Open Shutter Vault Hub for details."));
        }
    }

    private async Task StopServerAsync()
    {
        try
        {
            _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("Stopping the backup service…"));

            // As with start, a false result shows the "didn't stop" text without logging anything.
            var stopped = await _processManager.StopServerAsync();

            _trayService.ShowNotification(
                Loc.T("Shutter Vault Hub"),
                stopped
                    ? Loc.T("The backup service has stopped.")
                    : Loc.T("The backup service didn't stop. Open Shutter Vault Hub for details."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop server from tray");
            _trayService.ShowNotification(
                Loc.T("Shutter Vault Hub"),
                Loc.T("The backup service didn't stop. Open Shutter Vault Hub for details."));
        }
    }

    private async Task RestartServerAsync()
    {
        try
        {
            _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("Restarting the backup service…"));

            // Restart follows the same pattern: an opening notification, the awaited call, then a
            // success or failure message.
            var restarted = await _processManager.RestartServerAsync();

            _trayService.ShowNotification(
                Loc.T("Shutter Vault Hub"),
                restarted
                    ? Loc.T("The backup service has restarted.")
                    : Loc.T("The backup service didn't restart. Open Shutter Vault Hub for details."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart server from tray");
            _trayService.ShowNotification(
                Loc.T("Shutter Vault Hub"),
                Loc.T("The backup service didn't restart. Open Shutter Vault Hub for details."));
        }
    }

    private void OpenDashboard()
    {
        try
        {
            // UseShellExecute lets the gallery address open in the default handler, not as a
            // program path.
            Process.Start(new ProcessStartInfo
            {
                FileName = _configService.GetGalleryUrl(true),
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A failure to launch is logged and reported to the user as the backup service not
            // responding.
            _logger.LogError(ex, "Couldn't open the gallery. Make sure the backup service is running.");
            _trayService.ShowNotification(Loc.T("Shutter Vault Hub"), Loc.T("Couldn't open your library. The backup service isn't responding."));
        }
    }

    /// <summary>
    /// Settings has no window of its own here and opens the main window.
    /// </summary>
    private void ShowSettings()
    {
        ShowMainWindow();
    }

    /// <summary>
    /// This handler is async void, so every exception is caught inside it.
    /// </summary>
    private async void ExitApplication()
    {
        try
        {
            // Stopping the backup service cannot wedge the exit.
            try
            {
                // Whichever finishes first ends the wait; if stopping takes over ten seconds,
                // shutdown goes ahead anyway, and the result of the stop is not checked.
                await Task.WhenAny(_processManager.StopServerAsync(), Task.Delay(TimeSpan.FromSeconds(10)));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stopping the backup service on quit failed");
            }

            // Shutdown runs even when stopping the service failed or timed out.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to exit application");
        }
    }
}
