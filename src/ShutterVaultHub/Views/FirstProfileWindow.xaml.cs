/*
 * Asks for a first profile name, checking it as the user types, and passes the trimmed name to a
 * callback supplied by the caller when Continue is clicked. A null result closes the dialog with
 * DialogResult true; any other string is shown as the error and the button is enabled again. Later
 * closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ShutterVaultHub.Localization;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.Views;

/// <summary>
/// Setup step that asks for the first profile's name; the user may also
/// leave it for later.
/// </summary>
public partial class FirstProfileWindow : Window
{
    private readonly IPeopleService _people;
    private readonly Func<string, System.Threading.Tasks.Task<string?>> _onContinue;

    public FirstProfileWindow(
        IPeopleService people,
        string folder,
        string phoneLine,
        Func<string, System.Threading.Tasks.Task<string?>> onContinue)
    {
        InitializeComponent();
        _people = people;
        _onContinue = onContinue;
        FolderText.Text = folder;
        PhoneText.Text = phoneLine;
        Loaded += (_, _) => NameBox.Focus();
    }

    public Func<string, System.Threading.Tasks.Task<string?>> OnContinue => _onContinue;

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // Empty text shows no error but still disables Continue; for example "  Ann " is trimmed
        // to "Ann" before NameProblem checks it.
        string? problem = name.Length == 0 ? null : _people.NameProblem(name);
        ProblemText.Text = problem ?? "";
        ProblemText.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;

        ContinueButton.IsEnabled = name.Length > 0 && problem == null;
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the await, so a second click cannot run the callback
        // again while the first is still running.
        ContinueButton.IsEnabled = false;
        ContinueButton.Content = Loc.T("Setting up…");

        string? error = await _onContinue(NameBox.Text.Trim());
        if (error == null)
        {
            DialogResult = true;
            return;
        }

        ProblemText.Text = error;
        ProblemText.Visibility = Visibility.Visible;
        ContinueButton.Content = Loc.T("Continue");
        ContinueButton.IsEnabled = true;
    }

    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
