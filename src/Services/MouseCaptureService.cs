using System.Runtime.InteropServices;
using PubgRecoilController.Input;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

/// <summary>
/// Low-level mouse hook: the right button going down while ALT is held reports its point, the wheel
/// reports its steps, and while TrackMapDrag is on, left-button drags add up until TakeMapDrag.
/// Points are physical screen pixels; nothing is swallowed.
/// </summary>
public sealed class MouseCaptureService
{
    private const int WmMouseMove = 0x200, WmLButtonDown = 0x201, WmLButtonUp = 0x202, WmRButtonDown = 0x204, WmMouseWheel = 0x20A, VkMenu = 0x12;
    private readonly LowLevelHook _hook;
    private bool _trackDrag, _dragging;
    private int _lastX, _lastY, _dragX, _dragY;

    public MouseCaptureService() => _hook = new LowLevelHook(LowLevelHook.Mouse, OnMouse);

    public event EventHandler<ScreenPoint>? AltRightClick;

    /// <summary>Wheel delta (120 a notch, positive away from the user) and the cursor's point.</summary>
    public event Action<int, int, int>? Wheel;

    public bool TrackMapDrag
    {
        get => _trackDrag;
        set
        {
            _trackDrag = value;
            if (value) return;
            _dragging = false;
            _dragX = _dragY = 0;
        }
    }

    public (int Dx, int Dy) TakeMapDrag()
    {
        var drag = (_dragX, _dragY);
        _dragX = _dragY = 0;
        return drag;
    }

    public void Start() => _hook.Start();

    public void Stop() => _hook.Stop();

    // MSLLHOOKSTRUCT: pt.x at 0, pt.y at 4, mouseData at 8 (the wheel delta in its high word).
    private void OnMouse(int message, IntPtr data)
    {
        int x = Marshal.ReadInt32(data), y = Marshal.ReadInt32(data, 4);
        switch (message)
        {
            case WmRButtonDown when (GetAsyncKeyState(VkMenu) & 0x8000) != 0:
                AltRightClick?.Invoke(this, new ScreenPoint(x, y));
                break;
            case WmMouseWheel:
                Wheel?.Invoke((short)(Marshal.ReadInt32(data, 8) >> 16), x, y);
                break;
            case WmLButtonDown:
                _dragging = _trackDrag;
                break;
            case WmLButtonUp:
                _dragging = false;
                break;
            case WmMouseMove when _dragging:
                _dragX += x - _lastX;
                _dragY += y - _lastY;
                break;
        }
        _lastX = x;
        _lastY = y;
    }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
}
