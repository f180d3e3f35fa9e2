using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.Views;

/// <summary>A small region picker beside the open map: the chosen region, unfolding into every region grouped by size.</summary>
public partial class SecretMapPickerWindow : Window
{
    public SecretMapPickerWindow()
    {
        InitializeComponent();
        // Clickable but never activated, so the game keeps the keyboard.
        OverlayWindowStyle.Apply(this, clickThrough: false);
    }

    public event EventHandler<SecretRoomMap>? MapPicked;

    public void SetMaps(IReadOnlyList<SecretRoomMap> maps, SecretRoomMap? selected)
    {
        Header.Content = (selected?.Name ?? "—") + "  ▾";
        List.Children.Clear();
        foreach (var group in maps.GroupBy(map => map.SizeGroup))
        {
            List.Children.Add(new TextBlock { Text = group.Key, Margin = new Thickness(4, 6, 4, 2), Foreground = (Brush)FindResource("Muted") });
            foreach (var map in group)
            {
                var button = new Button { Content = map.Name, Padding = new Thickness(8, 3, 8, 3), HorizontalContentAlignment = HorizontalAlignment.Left, FontWeight = map == selected ? FontWeights.Bold : FontWeights.Normal };
                button.Click += (_, _) =>
                {
                    Collapse();
                    MapPicked?.Invoke(this, map);
                };
                List.Children.Add(button);
            }
        }
    }

    public void Collapse() => List.Visibility = Visibility.Collapsed;

    /// <summary>To the right of the map square, or to its left when there is no room; top right while the square is unknown.</summary>
    public void PlaceBeside(Rect mapViewport, int screenWidthPixels)
    {
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var width = ActualWidth * scale;
        if (mapViewport.IsEmpty)
        {
            Left = (screenWidthPixels - width - 16) / scale;
            Top = 16;
            return;
        }
        var x = mapViewport.Right + 12 + width <= screenWidthPixels ? mapViewport.Right + 12 : Math.Max(0, mapViewport.Left - 12 - width);
        Left = x / scale;
        Top = Math.Max(0, mapViewport.Top) / scale;
    }

    private void OnToggle(object sender, RoutedEventArgs e)
        => List.Visibility = List.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
}
