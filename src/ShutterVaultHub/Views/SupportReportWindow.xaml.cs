using System.Runtime.InteropServices;
using System.Windows;

namespace ShutterVaultHub.Views;

/// <summary>Shows the support report, selectable, with a button to copy it.</summary>
public partial class SupportReportWindow : Window
{
    public SupportReportWindow(string report)
    {
        InitializeComponent();
        ReportBox.Text = report;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(ReportBox.Text);
        }
        catch (ExternalException)
        {
            // The clipboard is held by another program; the text stays selectable.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
