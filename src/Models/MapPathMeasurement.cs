namespace PubgRecoilController.Models;

/// <summary>A measured route of up to five points on one zoom; the point after the fifth starts a new path.</summary>
public sealed class MapPathMeasurement
{
    public const int MaxPoints = 5;
    private readonly List<(int X, int Y)> _points = [];
    private int _zoomLevel;

    public int Count => _points.Count;

    public double TotalPixels => _points.Zip(_points.Skip(1), (a, b) => Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2))).Sum();

    /// <summary>False when the point cannot join the path: it was taken at another zoom.</summary>
    public bool Add(int x, int y, int zoomLevel)
    {
        if (_points.Count == MaxPoints) _points.Clear();
        if (_points.Count == 0) _zoomLevel = zoomLevel;
        else if (zoomLevel != _zoomLevel) return false;
        _points.Add((x, y));
        return true;
    }

    public void Clear() => _points.Clear();

    public static string Letter(int index) => ((char)('A' + index)).ToString();

    public static double Meters(double totalPixels, double pixelsPerKm) => totalPixels / pixelsPerKm * 1000;
}
