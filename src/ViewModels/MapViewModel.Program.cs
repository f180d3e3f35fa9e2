using System.ComponentModel;
using PubgRecoilController.Input;

namespace PubgRecoilController.ViewModels;

public partial class MapViewModel
{
    /// <summary>The program's on/off state (F1); other areas read it and follow its PropertyChanged.</summary>
    public bool IsProgramActive => _programActive;

    private bool HasCalibration() => PixelsPerKm(ZoomLevel).HasValue;

    // IsCalibrationActive reads a plain field that changes where CanUsePrecisionCalibration is re-raised, so it follows that.
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(CanUsePrecisionCalibration)) base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCalibrationActive)));
    }

    /// <summary>Runs a key from the keyboard hook. M is the game's own map key, so it counts only while the game is in front.</summary>
    public void OnHotkey(MapKey key)
    {
        switch (key)
        {
            case MapKey.Program:
                SetProgramActive(!_programActive);
                OnPropertyChanged(nameof(IsProgramActive));
                Notify(_programActive ? T("Program on", "Программа включена") : T("Program off", "Программа выключена"),
                    _programActive ? T("M opens map mode in the game", "M открывает режим карты в игре") : T("F1 turns it back on", "F1 включит снова"));
                break;
            case MapKey.MapMode when _gameWindow?.IsGameInFront() ?? true:
                SetMapMode(!_mapModeActive);
                break;
            case MapKey.Calibration:
                ToggleCalibration();
                break;
            case MapKey.SecretRooms:
                ToggleSecretRooms();
                break;
            case MapKey.NextMap:
                SelectNextMap();
                break;
            case MapKey.ClearPoints:
                ClearMeasurement();
                break;
        }
    }
}
