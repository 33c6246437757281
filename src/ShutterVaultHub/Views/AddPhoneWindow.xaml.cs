/*
 * A pairing window for one person: a PairWaitViewModel does the waiting, starting when the window
 * loads and disposed when it closes, and the button is relabelled once a phone connects.
 */
using System.Windows;
using System.Windows.Controls;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Views;

public partial class AddPhoneWindow : Window
{
    private readonly PairWaitViewModel _vm;

    public AddPhoneWindow(IConfigurationService config, IPeopleService people, PersonSettings person)
    {
        InitializeComponent();
        _vm = new PairWaitViewModel(config, people, person,
            Loc.F("Scan this to pair with {0} profile", PersonText.Possessive(person.Name)));
        DataContext = _vm;

        // Once connected, the button becomes the accented Done; clicking it still only closes the
        // window.
        _vm.Connected += (_, _) =>
        {
            DoneButton.Content = Loc.T("Done");
            DoneButton.Style = (Style)FindResource("AccentButton");
        };

        Loaded += async (_, _) => await _vm.StartAsync();
        Closed += (_, _) => _vm.Dispose();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
