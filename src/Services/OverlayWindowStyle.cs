using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PubgRecoilController.Services;

/// <summary>Styles for the windows drawn over the game: never activated (the game keeps focus), off Alt+Tab, optionally click-through.</summary>
public static class OverlayWindowStyle
{
    private const int GwlExStyle = -20, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x8000000;

    public static void Apply(Window window, bool clickThrough) => window.SourceInitialized += (_, _) =>
    {
        var handle = new WindowInteropHelper(window).Handle;
        var style = GetWindowLong(handle, GwlExStyle) | WsExToolWindow | WsExNoActivate;
        SetWindowLong(handle, GwlExStyle, clickThrough ? style | WsExTransparent | WsExLayered : style);
    };

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
}
