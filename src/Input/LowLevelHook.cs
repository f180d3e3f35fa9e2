using System.Runtime.InteropServices;
using PubgRecoilController.Services;

namespace PubgRecoilController.Input;

/// <summary>
/// A Windows low-level hook (keyboard or mouse). Windows calls it through the message loop of the
/// thread that set it, so it is started on the UI thread. Every event still passes on to the game.
/// </summary>
internal sealed class LowLevelHook(int kind, Action<int, IntPtr> handler)
{
    public const int Keyboard = 13, Mouse = 14;
    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    // Kept in a field: a collected delegate would crash the next callback.
    private HookProc? _proc;
    private IntPtr _handle;

    public void Start()
    {
        if (_handle != IntPtr.Zero) return;
        _proc = Callback;
        _handle = SetWindowsHookEx(kind, _proc, GetModuleHandle(null), 0);
        if (_handle == IntPtr.Zero) DebugLog.Log($"Input hook {kind} not set: error {Marshal.GetLastWin32Error()}");
    }

    public void Stop()
    {
        if (_handle == IntPtr.Zero) return;
        UnhookWindowsHookEx(_handle);
        _handle = IntPtr.Zero;
    }

    private IntPtr Callback(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            // An exception must not unwind into Windows.
            try { handler((int)message, data); }
            catch (Exception ex) { DebugLog.Log("Input hook handler failed: " + ex.GetType().Name); }
        }
        return CallNextHookEx(_handle, code, message, data);
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int kind, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
}
