namespace PubgRecoilController.Services;

/// <summary>
/// Local diagnostics written to adaptive.log and mirrored to the tuning log.
/// </summary>
public static class AdaptiveLog
{
    private static readonly LocalDiagnosticJournal Journal = new(() => FilePath);

    public static bool Enabled
    {
        get => Journal.Enabled;
        set => Journal.Enabled = value;
    }

    public static string FilePath => System.IO.Path.Combine(DebugLog.Directory, "adaptive.log");

    /// <summary>
    /// Enabled only governs Journal. TuningLog.Write is called on every write.
    /// </summary>
    public static void Write(string line)
    {
        Journal.Write(line);
        TuningLog.Write(line);
    }
}
