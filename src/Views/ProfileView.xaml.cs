using System.Windows;
using System.Windows.Controls;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class ProfileView : UserControl
{
    public ProfileView() => InitializeComponent();

    // The view is cached and shown again on each visit, so every visit brings fresh account and awards.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProfileViewModel profile) profile.RefreshCommand.Execute(null);
    }
}
