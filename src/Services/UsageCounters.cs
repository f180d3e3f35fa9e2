namespace PubgRecoilController.Services;

/// <summary>Counts uses of the program's features in the settings file.</summary>
public static class UsageCounters
{
    private static ClientSettingsService? _settings;

    public static void Attach(ClientSettingsService settings) => _settings = settings;

    public static void AddMapMeasure()
    {
        if (_settings is null) return;
        _settings.Current.MapMeasureCount++;
        _ = _settings.SaveAsync();
    }
}
