/*
 * Lets the user pick where a profile's photos go through the system folder dialog and hands the
 * choice to the view model, while the folder box keeps the end of its path in view.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Services;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Views;

public partial class FolderChoiceView : UserControl
{
    public FolderChoiceView() => InitializeComponent();

    private void FolderBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        FolderBox.CaretIndex = FolderBox.Text.Length;
        FolderBox.ScrollToEnd();
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FolderChoiceViewModel vm)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = string.IsNullOrWhiteSpace(vm.Name)
                ? Loc.T("Choose where the photos go")
                : Loc.F("Choose where {0} photos go", PersonText.Possessive(vm.Name.Trim())),
        };
        try
        {
            // Starts in the current folder if it exists, else in its parent if that exists. A null
            // folder gives no start folder, and any exception while checking the path leaves the
            // dialog's default.
            var current = vm.Folder;
            var initial = Directory.Exists(current) ? current : Path.GetDirectoryName(current);
            if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            {
                dialog.InitialDirectory = initial;
            }
        }
        catch
        {
        }
        // Only a confirmed choice reaches SetFolder; cancelling leaves the folder unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            vm.SetFolder(dialog.FolderName, true);
        }
    }
}
