namespace PubgRecoilController.Models;

/// <summary>A point in physical screen pixels.</summary>
public readonly record struct ScreenPoint(int X, int Y);

public sealed record MapZoomRow(int Zoom, string ZoomName, string SquareName, bool Calibrated);

public enum CalibrationStepKind { Started, ScrollToZoom, CornerA, CornerB, ZoomDone, NotSaved, Finished, Stopped }

/// <summary>One step of the calibration pass: where it stands and the square to mark next.</summary>
public sealed record CalibrationStep(CalibrationStepKind Kind, string MapType, int Zoom, int NextZoom, int Completed, int Total, int SquareMeters, bool AtNextZoom);

public sealed class MapNotificationEventArgs(string title, string text, double? distanceMeters, string mapType, int zoomLevel, int points) : EventArgs
{
    public string Title { get; } = title;
    public string Text { get; } = text;
    public double? DistanceMeters { get; } = distanceMeters;
    public string MapType { get; } = mapType;
    public int ZoomLevel { get; } = zoomLevel;
    public int Points { get; } = points;
}
