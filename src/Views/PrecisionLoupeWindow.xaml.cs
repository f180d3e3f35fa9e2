using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

/// <summary>
/// A click-through loupe beside the cursor while a calibration corner is placed: the screen around the
/// cursor at 4×, a crosshair, the corner's letter and, while B is armed, A's row as a guide.
/// </summary>
public partial class PrecisionLoupeWindow : Window
{
    private const int Half = 20, Side = 2 * Half + 1, Zoom = 4;
    private readonly MapViewModel _map;
    private readonly DispatcherTimer _timer;

    private PrecisionLoupeWindow(MapViewModel map)
    {
        InitializeComponent();
        OverlayWindowStyle.Apply(this, clickThrough: true);
        _map = map;
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(30) };
        _timer.Tick += (_, _) => Follow();
    }

    /// <summary>
    /// Shows the loupe while the map allows precise corners. It is made on first need: a window made
    /// at start-up before the main one would become the application's MainWindow.
    /// </summary>
    public static void Attach(MapViewModel map)
    {
        PrecisionLoupeWindow? loupe = null;
        map.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MapViewModel.CanUsePrecisionCalibration)) return;
            if (map.CanUsePrecisionCalibration) (loupe ??= new PrecisionLoupeWindow(map)).Open();
            else loupe?.Dismiss();
        };
    }

    private void Open()
    {
        if (!IsVisible) Show();
        Follow();
        _timer.Start();
    }

    private void Dismiss()
    {
        _timer.Stop();
        Hide();
    }

    private void Follow()
    {
        if (!GetCursorPos(out var cursor)) return;
        // The cursor and the capture are physical pixels; the window is placed in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this);
        double x = cursor.X / dpi.DpiScaleX + 24, y = cursor.Y / dpi.DpiScaleY + 24;
        // Beside the cursor, off the captured square; near the right or bottom edge it moves to the other side.
        Left = x + ActualWidth > SystemParameters.PrimaryScreenWidth ? x - 48 - ActualWidth : x;
        Top = y + ActualHeight > SystemParameters.PrimaryScreenHeight ? y - 48 - ActualHeight : y;
        if (MapGridDetector.Capture(cursor.X - Half, cursor.Y - Half, Side, Side) is { } pixels)
            Zoomed.Source = BitmapSource.Create(Side, Side, 96, 96, PixelFormats.Bgr32, null, pixels, Side * 4);
        var anchor = _map.PrecisionAnchorY;
        Corner.Text = LocalizationService.Instance.Text("Map.PrecisionCorner", _map.PrecisionPoint) + (anchor is { } row ? $" · Δy {cursor.Y - row}" : string.Empty);
        // A's row drawn through the middle of its magnified pixels, when it lies inside the loupe.
        var guide = anchor is { } anchorY ? (anchorY - cursor.Y + Half) * Zoom + Zoom / 2d : -1;
        Guide.Y1 = Guide.Y2 = guide;
        Guide.Visibility = guide >= 0 && guide < Side * Zoom ? Visibility.Visible : Visibility.Collapsed;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorPoint { public int X, Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out CursorPoint point);
}
