using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PubgRecoilController.Services;

public sealed class GameWindowService
{
    private const string GameProcess = "TslGame";

    /// <summary>True when the foreground window belongs to the game's process.</summary>
    public bool IsGameInFront()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out var id) == 0) return false;
        try
        {
            using var process = Process.GetProcessById((int)id);
            return string.Equals(process.ProcessName, GameProcess, StringComparison.OrdinalIgnoreCase);
        }
        // The process ended between the two calls.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
