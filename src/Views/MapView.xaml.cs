/*
 * Code-behind of the map page; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace PubgRecoilController.Views;

public partial class MapView : UserControl
{
    public MapView() => InitializeComponent();
}
