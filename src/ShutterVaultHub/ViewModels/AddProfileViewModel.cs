/*
 * Runs the add-profile dialog in two stages. The typed name flows into the folder chooser, and Add
 * is offered once that chooser is ready. AddAsync creates the profile through the people service,
 * restarts the server if it is online, then sets Added. Setting Added switches the view from
 * naming to pairing, where a PairWaitViewModel waits for a phone. Dispose releases that pairing
 * step.
 */
using System.Windows.Input;
using ShutterVaultHub.Commands;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.ViewModels;

/// <summary>
/// Add a profile: a name and its folder, then pairing a phone with the new profile.
/// </summary>
public sealed class AddProfileViewModel : BaseViewModel, IDisposable
{
    private readonly IPeopleService _people;
    private readonly IConfigurationService _config;
    private string _name = string.Empty;
    private string _errorText = string.Empty;
    private bool _busy;
    private PairWaitViewModel? _pair;

    public AddProfileViewModel(IPeopleService people, IConfigurationService config)
    {
        _people = people;
        _config = config;
        Folder = new FolderChoiceViewModel(people);
        // The second delegate is re-read when InvalidateRequerySuggested is called, so toggling
        // _busy around the add disables and re-enables the button.
        AddCommand = new RelayCommand(async () => await AddAsync(), () => Folder.IsReady && !_busy);
        DoneCommand = new RelayCommand(() => RequestClose?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? RequestClose;

    public FolderChoiceViewModel Folder { get; }
    public ICommand AddCommand { get; }
    public ICommand DoneCommand { get; }

    public string Name
    {
        get => _name;
        set
        {
            // The name is pushed to the folder chooser only when it actually changes, so the
            // suggested folder can follow the name.
            if (SetProperty(ref _name, value)) Folder.Name = value;
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>The new profile, once it is added.</summary>
    public PersonSettings? Added { get; private set; }

    public bool IsNaming => Added is null;
    public bool IsPairing => Added is not null;

    public PairWaitViewModel? Pair
    {
        get => _pair;
        private set => SetProperty(ref _pair, value);
    }

    private async Task AddAsync()
    {
        var folder = Folder.UseFolder;
        // A second click that arrives before the button greys out returns here instead of adding
        // the profile twice.
        if (_busy || folder is null) return;

        _busy = true;
        ErrorText = string.Empty;
        CommandManager.InvalidateRequerySuggested();
        PersonSettings added;
        try
        {
            added = await _people.AddPersonAsync(Name, folder);
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are shown as they are; any other failure is
            // wrapped in a sentence naming the folder step.
            ErrorText = ex is InvalidOperationException ? ex.Message : Loc.F("Couldn't set up that folder: {0}", ex.Message);
            return;
        }
        finally
        {
            // This also runs on the early return from catch, so a failed add leaves the button
            // usable again.
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }

        // The server reads the libraries file as it starts: restart it, so the new profile answers.
        var server = App.GetService<IProcessManagerService>();
        if ((await server.GetServerStatusAsync()).Status == ServerStatus.Online) await server.RestartServerAsync();

        Added = added;
        // Added's setter raises no change, so Added and both stage flags are raised here by hand.
        OnPropertyChanged(nameof(Added));
        OnPropertyChanged(nameof(IsNaming));
        OnPropertyChanged(nameof(IsPairing));

        Pair = new PairWaitViewModel(_config, _people, added,
            Loc.F("Scan this to pair with {0} profile", PersonText.Possessive(added.Name)));
        await Pair.StartAsync();
    }

    public void Dispose() => Pair?.Dispose();
}
