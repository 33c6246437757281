using System.ComponentModel;

namespace ShutterVaultHub.Localization;

/// <summary>
/// One row in the language list. The name can change, and raises PropertyChanged when it does.
/// </summary>
public sealed class LanguageChoice : INotifyPropertyChanged
{
    public string Code { get; init; } = "auto";
    public bool IsAutomatic => Code == "auto";

    private string _name = "";
    /// <summary>
    /// The name is stored and PropertyChanged is raised only when it really changes; setting the
    /// same name again notifies no one.
    /// </summary>
    public string Name { get => _name; set { if (_name != value) { _name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); } } }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => Name;
}
