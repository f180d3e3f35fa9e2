namespace PubgRecoilController.Models;

public readonly record struct MapPoint(int X, int Y);

public sealed record MapCalibrationRequest
{
    public string MapSlug { get; init; } = string.Empty;
    public int ZoomLevel { get; init; }
    public int DisplayWidth { get; init; }
    public int DisplayHeight { get; init; }
    public double KnownDistanceMeters { get; init; }
    public MapPoint Start { get; init; }
    public MapPoint End { get; init; }
}

public sealed record MapMeasurementRequest
{
    public string MapSlug { get; init; } = string.Empty;
    public int ZoomLevel { get; init; }
    public MapPoint Start { get; init; }
    public MapPoint End { get; init; }
}

public sealed record MapCalibrationInfo
{
    public string CalibrationId { get; init; } = string.Empty;
    public string MapSlug { get; init; } = string.Empty;
    public int ZoomLevel { get; init; }
    public double KnownDistanceMeters { get; init; }
    public double PixelsPerKilometer { get; init; }
}

public sealed record MapCalibrationResult(string? CalibrationId, double? PixelsPerKilometer);

public sealed record MapMeasurementResult(double DistanceMeters);

/// <summary>
/// A secret room's position in kilometres from the map's top-left corner.
/// </summary>
public sealed record SecretRoom(string Name, double X, double Y);

public sealed record SecretRoomMap(string Id, string Name, string Size, string SizeGroup, IReadOnlyList<SecretRoom> Rooms);
