using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class EqualizerView : UserControl
{
    public EqualizerView() => InitializeComponent();

    // Equalizer APO may have been installed or set up since the page was last shown.
    private void OnLoaded(object sender, RoutedEventArgs e) => (DataContext as EqualizerViewModel)?.RefreshStatus();
}

/// <summary>The slot keys as system-wide hotkeys of the main window, so they work in game.</summary>
internal static class EqualizerHotkeys
{
    private const int WmHotkey = 0x0312;
    private const int FirstId = 0x4551;
    private const uint NoRepeat = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

    public static void Attach(Window window, EqualizerViewModel model)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var keys = model.HotkeySlots.Select(slot => slot.Key).ToArray();
        var converter = new KeyGestureConverter();
        for (int index = 0; index < keys.Length; index++)
        {
            var gesture = (KeyGesture)converter.ConvertFromInvariantString(keys[index])!;
            // ModifierKeys uses the same bits as RegisterHotKey's MOD_ALT/CONTROL/SHIFT/WIN.
            RegisterHotKey(handle, FirstId + index, (uint)gesture.Modifiers | NoRepeat, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));
        }
        HwndSource.FromHwnd(handle).AddHook((IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            var index = (int)wParam - FirstId;
            if (message == WmHotkey && index >= 0 && index < keys.Length) handled = model.ApplyHotkey(keys[index]);
            return IntPtr.Zero;
        });
    }
}
