using System.Windows;
using System.Windows.Controls;

namespace ShutterVaultHub.Views;

/// <summary>Adds a profile. Meant to sit inside another window.</summary>
public partial class AddProfileView : UserControl
{
    public AddProfileView()
    {
        InitializeComponent();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Closes whatever window hosts this view. Does nothing when it has no window.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
