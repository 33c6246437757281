/*
 * Connects the main window to its view model and makes closing and minimizing hide the window
 * instead. Network settings are saved when an edited field loses focus, and prompt boxes take
 * focus as they appear.
 */
using ShutterVaultHub.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ShutterVaultHub.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Text of the network field when it got focus, compared on LostFocus so an unchanged field is
    /// not saved.
    /// </summary>
    private string? _fieldTextOnEnter;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                // Deferred to application idle so the prompt comes after the window has rendered;
                // it is queued each time the window becomes visible again.
                Dispatcher.BeginInvoke(viewModel.AskFirstProfileIfNeeded, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        };
    }

    public void ShowUpdates()
    {
        MainTabs.SelectedIndex = 1;
        // Waits until idle so the tab switch has laid out the updates card before it is scrolled
        // into view.
        Dispatcher.BeginInvoke(() => UpdatesCardHost.BringIntoView(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void ReportProblem_Click(object sender, RoutedEventArgs e)
    {
        var log = App.GetService<ShutterVaultHub.Services.IProcessManagerService>().GetLogDirectory();
        new SupportReportWindow(ShutterVaultHub.Services.SupportReportService.Build(log)) { Owner = this }.ShowDialog();
    }

    private void NetworkField_GotFocus(object sender, RoutedEventArgs e) => _fieldTextOnEnter = (sender as TextBox)?.Text;

    private void NetworkField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box || box.Text == _fieldTextOnEnter)
        {
            return;
        }
        if (DataContext is MainWindowViewModel vm && vm.SaveSettingsCommand.CanExecute(null))
        {
            vm.SaveSettingsCommand.Execute(null);
        }
    }

    private void PromptInput_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool shown && shown && sender is TextBox box)
        {
            // Input priority sets focus only after the box has appeared, and selecting all lets
            // typing replace the old text.
            Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Moving focus off a text box fires its LostFocus first, so a pending network field edit
        // is saved before hiding.
        if (Keyboard.FocusedElement is TextBox)
        {
            Focus();
        }
        // Closing is always cancelled, so the same window instance stays alive.
        e.Cancel = true;
        Hide();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }
    }
}
