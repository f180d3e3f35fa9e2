using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace PubgRecoilController.Services;

/// <summary>Reads the game's own user settings file; the game writes its options there as key=value text.</summary>
public static class PubgSettingsReader
{
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TslGame", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini");

    /// <summary>The world-map zoom speed, or null when the file or the value is absent.</summary>
    public static double? ReadWorldMapZoomSpeed()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return null;
            var match = Regex.Match(File.ReadAllText(SettingsPath), @"WorldMapZoomSpeed\s*=\s*""?(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            return match.Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
