/*
 * Hosts the pairing control in its own window, fills it from the constructor and can add a heading
 * and a subheading.
 */
using System.Windows;

namespace ShutterVaultHub.Views;

public partial class PairingQrWindow : Window
{
    public PairingQrWindow(string url, string token, string? alternateUrls = null, string? heading = null, string? subheading = null)
    {
        InitializeComponent();
        Pairing.PairUrl = url;
        // Null alternates become an empty string, which the control reads as no extra URLs.
        Pairing.PairUrls = alternateUrls ?? string.Empty;
        Pairing.PairToken = token;
        // A blank heading or subheading leaves those elements and the window title untouched.
        if (!string.IsNullOrWhiteSpace(heading))
        {
            Heading.Text = heading;
            Title = heading;
        }
        if (!string.IsNullOrWhiteSpace(subheading))
        {
            Subheading.Text = subheading;
            Subheading.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
