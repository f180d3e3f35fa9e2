using System.Runtime.InteropServices;

namespace PubgRecoilController.Input;

/// <summary>The program's keys as virtual-key codes. F2 and F3 are the first function keys left free by F1 and F5.</summary>
public enum MapKey
{
    Program = 0x70,      // F1: program on/off
    NextMap = 0x71,      // F2: next map type
    ClearPoints = 0x72,  // F3: clear the points
    Calibration = 0x74,  // F5: calibration pass
    MapMode = 0x4D,      // M: the game's map key
    SecretRooms = 0xC0   // ` (Ё): show or hide the secret rooms
}

/// <summary>Low-level keyboard hook reporting the first press of each MapKey (held-key repeats are dropped) and every ALT release.</summary>
public sealed class KeyboardHookService
{
    private const int WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105, VkMenu = 0x12, VkLMenu = 0xA4, VkRMenu = 0xA5;
    private readonly LowLevelHook _hook;
    private readonly HashSet<int> _down = [];

    public KeyboardHookService() => _hook = new LowLevelHook(LowLevelHook.Keyboard, OnKey);

    public event Action<MapKey>? KeyPressed;

    /// <summary>The last ALT held went up: the map's open measurement path ends there.</summary>
    public event Action? AltReleased;

    public void Start() => _hook.Start();

    public void Stop() => _hook.Stop();

    private void OnKey(int message, IntPtr data)
    {
        var key = Marshal.ReadInt32(data);
        if (message is WmKeyUp or WmSysKeyUp)
        {
            _down.Remove(key);
            if (IsAlt(key) && !_down.Any(IsAlt)) AltReleased?.Invoke();
        }
        else if (message is WmKeyDown or WmSysKeyDown && _down.Add(key) && Enum.IsDefined((MapKey)key)) KeyPressed?.Invoke((MapKey)key);
    }

    private static bool IsAlt(int key) => key is VkMenu or VkLMenu or VkRMenu;
}
