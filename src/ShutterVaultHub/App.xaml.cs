using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Services;
using ShutterVaultHub.ViewModels;
using ShutterVaultHub.Views;
using System.Threading;

namespace ShutterVaultHub
{
    public partial class App : Application
    {
        private IHost? _host;
        private static Mutex? _mutex;
        private System.Threading.Thread? _pipeThread;
        private const string AppMutexName = "HomeVaultHub_SingleInstance_v1";
        private const string AppPipeName = "HomeVaultHub_Activate";

        // Tests launch a throwaway copy of the app, under SVHUB_SETTINGS_DIR, so it
        // gets its own instance slot and pipe rather than handing off to the real app.
        internal static string TestInstanceSuffix =>
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SVHUB_SETTINGS_DIR"))
            ? ""
            : "_Test";

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Console commands run here and exit with their own code before the instance check, so
            // they work alongside a running app. A null result means a normal windowed launch.
            var consoleResult = await ShutterVaultHub.Services.BackgroundServer.TryRunCommandAsync(e.Args);
            if (consoleResult.HasValue)
            {
                Shutdown(consoleResult.Value);
                return;
            }

            // The process owns this mutex from creation until exit. It is static so it stays
            // referenced. The suffix keeps test copies out of the real app's slot.
            _mutex = new Mutex(true, AppMutexName + TestInstanceSuffix, out bool isNew);
            if (!isNew)
            {
                // Another instance is already running - ask it to show itself, then
                // exit rather than starting a second proxy/tray.
                try
                {
                    using var client = new System.IO.Pipes.NamedPipeClientStream(
                        ".", AppPipeName + TestInstanceSuffix, System.IO.Pipes.PipeDirection.Out);
                    // Waits at most 2 seconds. Any failure, such as a timeout or no listener, is
                    // swallowed, and this copy exits either way.
                    client.Connect(2000);
                    using var writer = new System.IO.StreamWriter(client);
                    writer.WriteLine("SHOW");
                    writer.Flush();
                }
                catch { }
                Shutdown();
                return;
            }

            // Listen for activation requests - e.g. a shortcut launched while we're
            // already running - so that opens our window instead of a brand-new one.
            Loc.Install();
            // This is a background thread, so it never keeps the process alive. It starts before
            // the host exists, so a request arriving now finds _host null and is ignored.
            _pipeThread = new System.Threading.Thread(RunPipeServer) { IsBackground = true };
            _pipeThread.Start();

            _host = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureAppConfiguration((context, builder) =>
                {
                    // The file is required, so building the host throws if appsettings.json is
                    // missing from the app folder.
                    builder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                })
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<IProcessManagerService, ProcessManagerService>();
                    services.AddSingleton<IServerStatusService, ServerStatusService>();
                    services.AddSingleton<IFirewallService, FirewallService>();
                    services.AddSingleton<IConfigurationService, ConfigurationService>();
                    services.AddSingleton<ITrayService, TrayService>();
                    services.AddSingleton<IScheduleService, ScheduleService>();
                    services.AddSingleton<IStartupService, StartupService>();
                    services.AddSingleton<IPeopleService, PeopleService>();
                    services.AddSingleton<IUpdateService, UpdateService>();

                    services.AddTransient<MainWindowViewModel>();
                    services.AddTransient<TrayViewModel>();
                    services.AddTransient<FirstRunWizardViewModel>();

                    // A singleton, so startup and the pipe listener both act on the same window.
                    services.AddSingleton<MainWindow>();
                    services.AddTransient<FirstRunWizardWindow>();
                })
                .ConfigureLogging(logging =>
                {
                    logging.AddConsole();
                    logging.AddDebug();
                    logging.AddProvider(new SupportLoggerProvider());
                })
                .Build();

            await _host.StartAsync();

            // Create the tray icon right away, so the app stays reachable even if
            // something later is slow or fails to appear.
            _host.Services.GetRequiredService<ITrayService>().Initialize();

            // Catch up on anything the schedule missed while we were off.
            _ = _host.Services.GetRequiredService<IScheduleService>().EvaluateNowAsync();

            // Start hidden to the tray if asked to.
            bool startMinimized = false;
            foreach (string a in e.Args)
            {
                if (string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase))
                {
                    startMinimized = true;
                    break;
                }
            }

            // First run, or later while still incomplete: walk the user through setup
            // before the main window.
            var configService = _host.Services.GetRequiredService<IConfigurationService>();
            // Setup runs when there is no settings file, or when one exists but SetupCompleted is
            // false.
            bool needsSetup = !configService.SettingsFileExists || !configService.GetSettings().SetupCompleted;

            var window = _host.Services.GetRequiredService<MainWindow>();

            // Let the updater know whether the main window is showing.
            var updates = _host.Services.GetRequiredService<IUpdateService>();
            // Dispatcher.Invoke reads IsVisible on the UI thread, so this callback can be called
            // from any thread.
            updates.WindowIsOpen = () => Dispatcher.Invoke(() => window.IsVisible);
            updates.Start();
            if (needsSetup)
            {
                var wizard = _host.Services.GetRequiredService<FirstRunWizardWindow>();

                // When they finish it, bring the main window forward as if they'd just
                // launched the app - rather than it staying behind the wizard.
                wizard.Closed += (_, _) =>
                {
                    (window.DataContext as MainWindowViewModel)?.ReloadSettings();
                    // The wizard may have changed settings, so the view model reloads them before
                    // the window is shown.
                    BringToFront(window);
                };
                BringToFront(wizard);
            }
            else if (!startMinimized)
            {
                BringToFront(window);
            }

            // Start the server in the background, unless setup is still pending or the
            // schedule decides when it runs.
            if (!needsSetup && !configService.GetSettings().ScheduleEnabled)
            {
                var processManager = _host.Services.GetRequiredService<IProcessManagerService>();
                // Fire-and-forget. Exceptions are caught so a failed start never becomes an
                // unobserved task fault.
                _ = Task.Run(async () => { try { await processManager.StartServerAsync(); } catch { } });
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// Waits for other instances to ask us to show ourselves; a named pipe, so
        /// activating a shortcut brings this window forward rather than a second copy.
        /// </summary>
        private void RunPipeServer()
        {
            // Each server stream serves one client, so a fresh one is made per request. After any
            // error it waits 500 ms before retrying, so it doesn't spin.
            while (true)
            {
                try
                {
                    using var server = new System.IO.Pipes.NamedPipeServerStream(
                        AppPipeName + TestInstanceSuffix, System.IO.Pipes.PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new System.IO.StreamReader(server);
                    if (reader.ReadLine() == "SHOW")
                    {
                        // Window calls must run on the UI thread, not this pipe thread.
                        Dispatcher.Invoke(() =>
                        {
                            var window = _host?.Services.GetRequiredService<MainWindow>();
                            if (window != null)
                            {
                                window.Show();
                                window.WindowState = WindowState.Normal;
                                window.Activate();
                                window.Topmost = true;
                                // Setting Topmost on then off raises the window above others
                                // without leaving it pinned.
                                window.Topmost = false;
                            }
                        });
                    }
                }
                catch
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        private static void BringToFront(Window window)
        {
            window.Show();
            // Only a minimized window is restored, so a maximized one stays maximized.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_host != null)
            {
                try
                {
                    // Waits up to 5 seconds for services to stop. Failures are ignored so disposal
                    // and mutex release still happen.
                    _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
                catch { }
                
                _host.Dispose();
                _host = null;
            }

            try
            {
                // This throws when the process never owned the mutex, as in a copy that found
                // another instance running.
                _mutex?.ReleaseMutex();
            }
            catch { }
            _mutex?.Dispose();

            base.OnExit(e);
        }

        /// <summary>
        /// Throws InvalidOperationException when there is no running host, before startup builds it
        /// or after exit.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            T? service = Current is App app && app._host != null
                ? app._host.Services.GetRequiredService<T>()
                : null;

            return service ?? throw new InvalidOperationException("Service " + typeof(T).Name + " not found");
        }
    }
}
