using System.Windows;
using System.Windows.Controls;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class NetworkView : UserControl
{
    public NetworkView()
    {
        InitializeComponent();
        // The page is built once and kept, so the saved settings are read each time it is shown.
        Loaded += async (_, _) => await Model.LoadAsync();
    }

    private NetworkSettingsViewModel Model => (NetworkSettingsViewModel)DataContext;

    // A PasswordBox cannot be bound; the typed text reaches the view model from here.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => Model.ProxyPassword = ((PasswordBox)sender).Password;
}
