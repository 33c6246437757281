using System.Windows;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Views;

/// <summary>Asks which profile a phone is for. ShowDialog() is true with PickedId set once one is chosen.</summary>
public partial class WhosePhoneWindow : Window
{
    public WhosePhoneWindow(IEnumerable<PersonRow> people)
    {
        InitializeComponent();
        People.ItemsSource = people;
    }

    public string? PickedId { get; private set; }

    private void Person_Click(object sender, RoutedEventArgs e)
    {
        PickedId = ((PersonRow)((FrameworkElement)sender).DataContext).Id;
        DialogResult = true;
    }
}
