using System.Windows.Input;
using ShutterVaultHub.Commands;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.ViewModels;

/// <summary>
/// One paired phone as shown on the Phones tab: its name, its backup line and any extra detail.
/// </summary>
public sealed class PhoneRow
{
    /// <summary>
    /// Only the phone's name is taken. Backup and detail arrive already formatted, and remove and
    /// rename become always-enabled commands.
    /// </summary>
    public PhoneRow(PairedPhone phone, string backup, string detail, Action remove, Action rename)
    {
        Name = phone.Name;
        Backup = backup;
        Detail = detail;
        RemoveCommand = new RelayCommand(remove);
        RenameCommand = new RelayCommand(rename);
    }

    public string Name { get; }
    /// <summary>The backup line shown for this phone.</summary>
    public string Backup { get; }
    /// <summary>The extra detail on the second row, when there is any.</summary>
    public string Detail { get; }
    public ICommand RemoveCommand { get; }
    public ICommand RenameCommand { get; }

    /// <summary>
    /// Shows the row as the phone's name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;
}
