using System.Windows;
using System.Windows.Controls;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Views;

/// <summary>
/// Hosts the first-run setup, and closes when its view model asks to.
/// </summary>
public partial class FirstRunWizardWindow : Window
{
    public FirstRunWizardWindow(FirstRunWizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // App listens for Closed to bring the main window forward.
        viewModel.RequestClose += (_, _) => Close();
    }
}
