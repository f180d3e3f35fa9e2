using System.Windows;

namespace PubgRecoilController.Services;

/// <summary>
/// Where the whole map square sits on screen (physical pixels) and its scale in pixels per km,
/// which is also the period of the game's 1 km grid.
/// </summary>
public sealed class MapViewportTracker
{
    public bool IsReady { get; private set; }
    public Rect Viewport { get; private set; } = Rect.Empty;
    public double Scale { get; private set; }

    /// <summary>Zoom 0 shows the whole map: its square starts at the stored grid corner, or is centred on the screen.</summary>
    public void ResetToWholeMap(int screenWidth, int screenHeight, int mapSizeKm, double pixelsPerKm, Point? gridCorner)
    {
        var side = mapSizeKm * pixelsPerKm;
        var corner = gridCorner ?? new Point((screenWidth - side) / 2, (screenHeight - side) / 2);
        Viewport = new Rect(corner.X, corner.Y, side, side);
        Scale = pixelsPerKm;
        IsReady = side > 0;
    }

    /// <summary>Rescales the square to the zoom's scale, keeping the map point under the anchor in place.</summary>
    public void ZoomAt(int zoomLevel, double pixelsPerKm, Point anchor)
    {
        if (!IsReady || pixelsPerKm <= 0) return;
        var factor = pixelsPerKm / Scale;
        Viewport = new Rect(anchor.X - (anchor.X - Viewport.X) * factor, anchor.Y - (anchor.Y - Viewport.Y) * factor,
            Viewport.Width * factor, Viewport.Height * factor);
        Scale = pixelsPerKm;
    }

    public void Pan(int dx, int dy)
    {
        if (IsReady) Viewport = Rect.Offset(Viewport, dx, dy);
    }

    /// <summary>
    /// x and y are where the grid's hairlines were seen, measured from the square's corner modulo the
    /// period. The square moves by that error (wrapped to within half a period) times the gain.
    /// </summary>
    public void ApplyGridPhase(double x, double y, double gain)
    {
        if (IsReady) Viewport = Rect.Offset(Viewport, Wrap(x) * gain, Wrap(y) * gain);
    }

    /// <summary>The screen point of a map position given in km from the map's top-left corner.</summary>
    public Point ToScreen(double xKm, double yKm) => new(Viewport.X + xKm * Scale, Viewport.Y + yKm * Scale);

    private double Wrap(double phase)
    {
        var error = phase % Scale;
        return error > Scale / 2 ? error - Scale : error < -Scale / 2 ? error + Scale : error;
    }
}
