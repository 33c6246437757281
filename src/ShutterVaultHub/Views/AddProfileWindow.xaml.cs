/*
 * A window hosting an AddProfileViewModel, which closes it through RequestClose; Added passes the
 * view model's result to the caller, and closing disposes the view model.
 */
using System.Windows;
using ShutterVaultHub.Models;
using ShutterVaultHub.Services;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Views;

public partial class AddProfileWindow : Window
{
    private readonly AddProfileViewModel _vm;
    public PersonSettings? Added => _vm.Added;

    public AddProfileWindow(IPeopleService people, IConfigurationService config)
    {
        InitializeComponent();
        _vm = new AddProfileViewModel(people, config);
        DataContext = _vm;
        _vm.RequestClose += (_, _) => Close();
        Closed += (_, _) => _vm.Dispose();
    }
}
