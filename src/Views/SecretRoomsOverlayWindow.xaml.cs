using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.Views;

/// <summary>A transparent, click-through layer over the primary screen marking each secret room on the open map.</summary>
public partial class SecretRoomsOverlayWindow : Window
{
    private Rect _drawnViewport = Rect.Empty;
    private SecretRoomMap? _drawnMap;

    public SecretRoomsOverlayWindow()
    {
        InitializeComponent();
        OverlayWindowStyle.Apply(this, clickThrough: true);
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    /// <summary>Places each room where the tracker puts it; called on every frame, it redraws only on a change.</summary>
    public void Render(MapViewportTracker tracker, SecretRoomMap? map, string status)
    {
        StatusText.Text = status;
        var viewport = tracker.IsReady ? tracker.Viewport : Rect.Empty;
        if (viewport == _drawnViewport && map == _drawnMap) return;
        _drawnViewport = viewport;
        _drawnMap = map;
        Rooms.Children.Clear();
        if (map is null || viewport.IsEmpty) return;
        // The tracker works in physical pixels; the canvas in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this);
        foreach (var room in map.Rooms)
        {
            var point = tracker.ToScreen(room.X, room.Y);
            double x = point.X / dpi.DpiScaleX, y = point.Y / dpi.DpiScaleY;
            var dot = new Ellipse { Width = 12, Height = 12, Fill = (Brush)FindResource("Danger"), Stroke = Brushes.White, StrokeThickness = 2 };
            Canvas.SetLeft(dot, x - 6);
            Canvas.SetTop(dot, y - 6);
            var label = new TextBlock { Text = room.Name, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, Background = (Brush)FindResource("Scrim") };
            Canvas.SetLeft(label, x + 9);
            Canvas.SetTop(label, y - 9);
            Rooms.Children.Add(dot);
            Rooms.Children.Add(label);
        }
    }
}
