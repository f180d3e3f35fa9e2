using System.IO;
using System.Text.Json;

namespace PubgRecoilController.Services;

public sealed class ClientSettings
{
    public string? Theme { get; set; }
    public string? Accent { get; set; }
    public string? Language { get; set; }
    public DateTimeOffset? ReviewRemindAfter { get; set; }
    public string UpdateChannel { get; set; } = "stable";
    public bool ClubMode { get; set; }
    public string? NetworkMode { get; set; }
    public string? ProxyScheme { get; set; }
    public string? ProxyHost { get; set; }
    // The network page's own default, so a fresh install does not show port 0.
    public int ProxyPort { get; set; } = 1080;
    public string? ProxyUser { get; set; }
    public bool SecretRoomsEnabled { get; set; }
    public string? SecretRoomsMap { get; set; }
    public Dictionary<string, int[]> MapGridCorners { get; set; } = [];
    public int MapMeasureCount { get; set; }
    public List<EqualizerCustomPreset> EqualizerCustomPresets { get; set; } = [];
    // Device GUID → preset id, and hotkey slot index → preset id.
    public Dictionary<string, string> EqualizerDevicePresets { get; set; } = [];
    public Dictionary<int, string> EqualizerSlotPresets { get; set; } = [];
    public string? EqualizerPreset { get; set; }
    public string? EqualizerDevice { get; set; }
}

/// <summary>
/// Settings live as JSON under %APPDATA%\PubgRecoilController; a damaged file falls back to defaults.
/// </summary>
public sealed class ClientSettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;
    // Saves are fire-and-forget from many places, so they are serialized to avoid two writers.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ClientSettingsService() : this(AppDataFolder) { }

    public ClientSettingsService(string folder)
    {
        _path = Path.Combine(folder, "settings.json");
        Current = Load(_path);
    }

    public static string AppDataFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PubgRecoilController");

    public ClientSettings Current { get; }

    public async Task SaveAsync()
    {
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(Current, Options));
        }
        finally
        {
            _gate.Release();
        }
    }

    private static ClientSettings Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }
}
