using System.Windows.Controls;

namespace PubgRecoilController.Views;

/// <summary>
/// The review prompt over the main window; its DataContext is the ReviewViewModel.
/// </summary>
public partial class ReviewCard : UserControl
{
    public ReviewCard() => InitializeComponent();
}
