using System.Globalization;
using PubgRecoilController.Services;

namespace PubgRecoilController.Models;

/// <summary>
/// The world-map zoom steps the game makes at its zoom speed. Zoom 0 frames the whole map on the
/// screen height; each wheel step magnifies by the same factor up to MaxMagnification, so a faster
/// speed reaches it in fewer steps.
/// </summary>
public sealed record MapZoomProfile(double Speed, int MaxZoom)
{
    private const double DefaultSpeed = 1;
    private const int StepsAtDefaultSpeed = 7;
    private const double MaxMagnification = 8;
    // The game adds its 100 m lines once a kilometre is this wide on screen.
    private const double FineGridPixelsPerKm = 600;

    public static MapZoomProfile Default { get; } = For(null);

    public static MapZoomProfile For(double? speed)
    {
        // Rounded so that float noise in the settings file never makes a new profile (and slug).
        var value = speed is { } s && double.IsFinite(s) && s > 0 ? Math.Round(Math.Clamp(s, 0.25, 4), 2) : DefaultSpeed;
        return new(value, Math.Clamp((int)Math.Round(StepsAtDefaultSpeed / value), 2, 28));
    }

    // Computed, not stored: the record's equality must compare only the speed and the step count.
    public IReadOnlyList<int> ZoomLevels => Enumerable.Range(0, MaxZoom + 1).ToArray();

    public string CalibrationSlug(string mapType) => $"{mapType.ToLowerInvariant()}-s{Speed.ToString("0.##", CultureInfo.InvariantCulture)}";

    private double Magnification(int zoomLevel) => Math.Pow(MaxMagnification, Math.Clamp(zoomLevel, 0, MaxZoom) / (double)MaxZoom);

    /// <summary>The side of the grid square the game draws at this zoom, in metres.</summary>
    public int SquareMeters(int mapSizeKm, int zoomLevel, int screenHeightPixels, IReadOnlyDictionary<int, double> calibratedScales)
    {
        if (!calibratedScales.TryGetValue(zoomLevel, out var pixelsPerKm))
        {
            var wholeMap = calibratedScales.TryGetValue(0, out var zero) ? zero : screenHeightPixels / (double)Math.Max(1, mapSizeKm);
            pixelsPerKm = wholeMap * Magnification(zoomLevel);
        }
        return pixelsPerKm >= FineGridPixelsPerKm ? 100 : 1000;
    }
}

public static class MapCalibrationData
{
    public static string GetZoomDisplayName(int zoomLevel, int maxZoom)
        => zoomLevel <= 0 ? T("whole map", "вся карта")
            : zoomLevel >= maxZoom ? T("max zoom", "максимальный зум")
            : T($"zoom {zoomLevel}/{maxZoom}", $"зум {zoomLevel}/{maxZoom}");

    // Worded to follow "corner A of" / "углу A" in the calibration hints.
    public static string GetSquareDisplayName(int squareMeters)
        => squareMeters >= 1000
            ? T($"a {squareMeters / 1000} km square", $"квадрата {squareMeters / 1000} км")
            : T($"a {squareMeters} m square", $"квадрата {squareMeters} м");

    private static string T(string english, string russian) => LocalizationService.Instance.IsEnglish ? english : russian;
}
