/*
 * Code-behind of the licence page; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace PubgRecoilController.Views;

public partial class LicenseView : UserControl
{
    public LicenseView() => InitializeComponent();
}
