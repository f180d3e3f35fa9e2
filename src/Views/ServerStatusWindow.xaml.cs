/*
 * Shows a ServerStatusViewModel: the constructor keeps it as ViewModel and as the DataContext for
 * the XAML bindings, and the dismiss handler closes the window.
 */
using System.Windows;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class ServerStatusWindow : Window
{
    public ServerStatusWindow(ServerStatusViewModel model)
    {
        InitializeComponent();
        ViewModel = model;
        DataContext = model;
    }

    public ServerStatusViewModel ViewModel { get; }

    private void OnDismiss(object sender, RoutedEventArgs e) => Close();
}
