namespace ShutterVaultHub.ViewModels;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Commands;
using Models;
using Services;

/// <summary>
/// The updates section of Settings: the running version, two checkboxes, and the check and
/// install buttons, each shown only in the update states where it applies.
/// </summary>
public sealed class UpdatesViewModel : BaseViewModel
{
    private readonly IUpdateService _service;

    private readonly Func<AppSettings> _settings;

    private readonly Func<AppSettings, Task> _save;

    public UpdatesViewModel(IUpdateService service, Func<AppSettings> settings, Func<AppSettings, Task> save)
    {
        _service = service;
        _settings = settings;
        _save = save;
        // Changed may be raised off the UI thread. OnUi moves the refresh onto the dispatcher.
        _service.Changed += (_, _) => OnUi(Refresh);
        // The commands start the operation without awaiting it. Progress reaches the view only
        // through Changed.
        CheckCommand = new RelayCommand(() => _ = _service.CheckAsync());
        InstallCommand = new RelayCommand(() => _ = _service.InstallAsync());
    }

    public ICommand CheckCommand { get; }

    public ICommand InstallCommand { get; }

    public string Heading => UpdateText.Heading;

    public string CheckText => UpdateText.Check;

    public string InstallText => UpdateText.Install;

    public string AutoCheckText => UpdateText.AutoCheck;

    public string AutoInstallText => UpdateText.AutoInstall;

    public string StatusText => UpdateText.Status(_service.State, _service.Offer?.Version);

    /// <summary>Drives the status line's colour — the answer, shown once, tinted by what it means.</summary>
    public string StatusKind => UpdateText.Kind(_service.State);

    public Visibility CheckVisibility =>
        UpdateText.ShowCheck(_service.State) ? Visibility.Visible : Visibility.Collapsed;

    public Visibility InstallVisibility =>
        UpdateText.ShowInstall(_service.State) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The line naming the running version.</summary>
    public string VersionText => UpdateText.VersionLine(_service.Current);

    public bool AutoCheck
    {
        get => _settings().AutoCheckForUpdates;
        set
        {
            var settings = _settings();
            // An unchanged value returns early, with no notification and no save.
            if (settings.AutoCheckForUpdates == value)
            {
                return;
            }

            // The shared settings object changes in memory before the save. It keeps the new value
            // even if saving fails.
            settings.AutoCheckForUpdates = value;
            OnPropertyChanged(nameof(AutoCheck));
            // The setter does not await the save. SaveAsync swallows failures so none go
            // unobserved.
            _ = SaveAsync(settings);
        }
    }

    public bool AutoInstall
    {
        get => _settings().AutoInstallUpdates;
        set
        {
            var settings = _settings();
            if (settings.AutoInstallUpdates == value)
            {
                return;
            }

            settings.AutoInstallUpdates = value;
            OnPropertyChanged(nameof(AutoInstall));
            _ = SaveAsync(settings);
        }
    }

    private async Task SaveAsync(AppSettings settings)
    {
        try
        {
            await _save(settings);
        }
        catch
        {
            // A checkbox that fails to persist will read back as unticked next launch, so the
            // user sees it did not stick. Nothing useful to do here beyond that.
        }
    }

    /// <summary>
    /// Only state-dependent properties are raised. VersionText and the checkboxes are not refreshed
    /// by update events.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusKind));
        OnPropertyChanged(nameof(CheckVisibility));
        OnPropertyChanged(nameof(InstallVisibility));
    }

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application, or when already on the UI thread, run inline. Otherwise the call is
        // queued and runs later, without the caller waiting.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
