using System.IO;

namespace PubgRecoilController.Services;

public static class DebugLog
{
    private static readonly LocalDiagnosticJournal Journal = new(() => Path.Combine(Directory, "debug.log")) { Enabled = true };

    public static string Directory { get; } = Path.Combine(ClientSettingsService.AppDataFolder, "logs");

    public static void Log(string message) => Journal.Write(message);
}

public static class TuningLog
{
    private static readonly LocalDiagnosticJournal Journal = new(() => Path.Combine(DebugLog.Directory, "tuning.log")) { Enabled = true };

    public static void Write(string line) => Journal.Write(line);
}

/// <summary>
/// Appends timestamped lines to a file while enabled. Logging never throws into its caller.
/// </summary>
public sealed class LocalDiagnosticJournal(Func<string> filePath)
{
    private readonly Lock _gate = new();

    public bool Enabled { get; set; }

    public void Write(string line)
    {
        if (!Enabled) return;
        try
        {
            var path = filePath();
            lock (_gate)
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
