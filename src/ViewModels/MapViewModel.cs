/*
 * Runs an on-map distance tool and a secret-rooms overlay for the game's world map. The user
 * captures screen points with ALT + right click. A server-backed calibration gives each map slug
 * and zoom a pixels-per-kilometer scale, which is cached locally. The "measure" workflow then
 * computes path distances locally, while manual A/B pairs are sent to the server. A guided
 * calibration pass walks the uncalibrated zooms in ascending order, driven by _workflow ("manual",
 * "calibrate", "measure") and _captureTarget ('\0', 'A', 'B') across the wheel handler, the
 * capture handler and HandlePairAsync. _measurementRevision and _calibrationRevision let late
 * async replies be recognised and dropped. The rooms overlay is shown at zoom 0, anchored from
 * that zoom's calibration and a stored grid corner, and kept aligned by mouse drags and periodic
 * grid detection.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.Views;

namespace PubgRecoilController.ViewModels;

public partial class MapViewModel : ObservableObject
{
    private readonly IApiClient _api;
    private readonly LicenseManager _license;
    private readonly GameWindowService? _gameWindow;
    /// <summary>
    /// Grid size of the current map; SizeKm turns its leading number into the map size in
    /// kilometers. Changing it runs OnSelectedMapTypeChanged, which resets the path and calibration
    /// display.
    /// </summary>
    [ObservableProperty] private string _selectedMapType = "8x8";
    /// <summary>
    /// Kept inside the current zoom profile's ZoomLevels by HandleWheel and RefreshZoomProfile.
    /// Each change runs OnZoomLevelChanged, which drops any path being built.
    /// </summary>
    [ObservableProperty] private int _zoomLevel;
    [ObservableProperty] private int _pointAX;
    [ObservableProperty] private int _pointAY;
    [ObservableProperty] private int _pointBX;
    [ObservableProperty] private int _pointBY;
    /// <summary>
    /// Display size sent with calibration requests; this class only ever holds the 1920x1080
    /// default.
    /// </summary>
    [ObservableProperty] private int _displayWidth = 1920;
    [ObservableProperty] private int _displayHeight = 1080;
    /// <summary>
    /// Overwritten by ApplyZoomDistancePreset with the side of the square for the current zoom, so
    /// a calibration request carries the real length between the two clicked corners.
    /// </summary>
    [ObservableProperty] private double _knownDistanceMeters = 1000;
    [ObservableProperty] private string _result = T("Points not set", "Точки не заданы");
    [ObservableProperty] private string _status = T("Calculation runs on the server.", "Расчёт выполняется сервером.");
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _captureStatus = T("Capture points with ALT + RMB while map mode is active.", "В режиме карты точки устанавливаются через ALT + ПКМ.");
    [ObservableProperty] private string _calibrationState = T("Calibration not loaded", "Калибровка не загружена");
    /// <summary>
    /// "zoom", "map" or null: which reset ConfirmResetAsync will perform. The Request commands set
    /// it and CancelReset clears it.
    /// </summary>
    [ObservableProperty] private string? _pendingReset;
    [ObservableProperty] private string _resetPrompt = string.Empty;
    public IReadOnlyList<string> MapTypes { get; } = ["8x8", "4x4", "3x3", "2x2"];
    public IReadOnlyList<int> ZoomLevels => _zoomProfile.ZoomLevels;
    /// <summary>
    /// Local cache keyed "slug|zoom" (see CalibrationKey), compared case-insensitively. The slug
    /// comes from the current zoom profile, so entries saved under another profile's slug are never
    /// matched by PixelsPerKm.
    /// </summary>
    private readonly Dictionary<string, MapCalibrationInfo> _calibrations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Points of the path being measured in the "measure" workflow; _pathScale pins the scale that
    /// was current when the path began.
    /// </summary>
    private readonly MapPathMeasurement _path = new();
    private double? _pathScale;
    /// <summary>
    /// '\0' means no point is armed and a capture click only produces a hint.
    /// </summary>
    private char _captureTarget;
    private string _workflow = "manual";
    private double? _lastMeasuredMeters;
    /// <summary>
    /// Bumped by MeasureAsync, HandlePairAsync, ResetPath and each accepted path point. Async work
    /// keeps a copy and skips its UI updates once the two differ.
    /// </summary>
    private int _measurementRevision;
    /// <summary>
    /// Bumped whenever the local cache changes from a save or reset, so a bulk load that started
    /// earlier discards its older server snapshot.
    /// </summary>
    private int _calibrationRevision;
    private bool _calibrationSequenceActive;
    private bool _calibrationsLoaded;
    private bool _programActive;
    private bool _mapModeActive;
    /// <summary>
    /// Last started bulk load; LoadCalibrationsAsync hands it out again while it is still running.
    /// </summary>
    private Task? _calibrationLoad;
    /// <summary>
    /// Virtual-key code for ALT, polled by the ALT-release timer.
    /// </summary>
    private const int VkMenu = 0x12;
    private DispatcherTimer? _altTimer;
    /// <summary>
    /// The high bit (0x8000) of the result is set while the key is currently held down.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// NotificationRequested carries toast text plus the current map and zoom;
    /// CalibrationStepRequested carries walkthrough progress (see Step).
    /// </summary>
    public event EventHandler<MapNotificationEventArgs>? NotificationRequested;
    public event EventHandler<CalibrationStep>? CalibrationStepRequested;

    public MapViewModel(IApiClient api, LicenseManager license, MouseCaptureService mouseCapture, ClientSettingsService settings, GameWindowService? gameWindow = null)
    {
        _api = api;
        _license = license;
        _gameWindow = gameWindow;
        // Subscribed before anything else, so captures arriving later are routed through
        // OnAltRightClick.
        mouseCapture.AltRightClick += OnAltRightClick;
        InitializeSecretRooms(settings, mouseCapture);
        // Reads the game's zoom speed so ZoomLevels and CalibrationSlug match the installed
        // setting from the start.
        RefreshZoomProfile();
    }

    /// <summary>
    /// Depends on both the zoom profile and the map type, so a change to either moves every cache
    /// lookup to another set of keys.
    /// </summary>
    private string CalibrationSlug => _zoomProfile.CalibrationSlug(SelectedMapType);

    /// <summary>
    /// Turning the program off drops the armed capture, the calibration pass, the open path, the
    /// wheel remainder and the last distance. Either way, the precision flag is re-raised and the
    /// overlay is re-evaluated; it hides when the program is inactive.
    /// </summary>
    public void SetProgramActive(bool active)
    {
        _programActive = active;
        if (!active)
        {
            _captureTarget = '\0';
            _workflow = "manual";
            _calibrationSequenceActive = false;
            ResetPath();
            _wheelRemainder = 0;
            ClearDistance();
        }
        OnPropertyChanged(nameof(CanUsePrecisionCalibration));
        UpdateSecretRoomsOverlay();
    }

    [RelayCommand]
    private async Task CalibrateAsync()
    {
        if (!_programActive) { Status = T("Enable the application with F1.", "Включите программу клавишей F1."); return; }
        if (!EnsureLicense()) return;
        // The revision is captured before awaiting, so a reset or new measurement during the call
        // keeps a stale reply from touching Result or Status.
        var revision = _measurementRevision;
        var request = new MapCalibrationRequest
        {
            MapSlug = CalibrationSlug,
            ZoomLevel = ZoomLevel,
            DisplayWidth = DisplayWidth,
            DisplayHeight = DisplayHeight,
            KnownDistanceMeters = KnownDistanceMeters,
            Start = new MapPoint(PointAX, PointAY),
            End = new MapPoint(PointBX, PointBY)
        };
        IsBusy = true;
        try
        {
            var result = await _api.CalibrateMapAsync(request);
            // Only a reply with an id and a finite, positive scale is cached. Otherwise
            // HasCalibration stays false, and HandlePairAsync offers the same square again.
            if (!string.IsNullOrWhiteSpace(result.CalibrationId) && result.PixelsPerKilometer is { } calibratedScale && ValidScale(calibratedScale))
            {
                // Bumped before writing, so a bulk load fetched before this save cannot overwrite
                // the new entry.
                _calibrationRevision++;
                _calibrations[CalibrationKey(request.MapSlug, request.ZoomLevel)] = new MapCalibrationInfo
                {
                    CalibrationId = result.CalibrationId,
                    MapSlug = request.MapSlug,
                    ZoomLevel = request.ZoomLevel,
                    KnownDistanceMeters = request.KnownDistanceMeters,
                    PixelsPerKilometer = calibratedScale
                };
            }
            // The cache entry above is kept even when the reply is stale, because the server
            // already stored it; only the UI feedback is skipped.
            if (revision != _measurementRevision)
            {
                return;
            }
            // N2 uses the current culture; for example, 1234.5 reads "1,234.50 px/km" under an
            // English culture.
            Result = result.PixelsPerKilometer is null ? T("Calibration complete", "Калибровка завершена") : $"{result.PixelsPerKilometer:N2} px/km";
            Status = T("Calibration saved on the server.", "Калибровка сохранена сервером.");
            // Only takes effect at zoom 0, where corner A marks where the whole map square starts.
            RememberGridCorner();
            UpdateCalibrationState();
            UpdateSecretRoomsOverlay();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Errors are shown only when still current; the finally block clears IsBusy in every
            // case.
            if (revision == _measurementRevision) Status = ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task MeasureAsync()
    {
        // Claiming a new revision first makes any earlier measurement still in flight ignore its
        // reply.
        var revision = ++_measurementRevision;
        await MeasureCoreAsync(revision);
    }

    /// <summary>
    /// Returns true only when the reply is still current and carries a usable distance.
    /// HandlePairAsync relies on false to leave the error in CaptureStatus.
    /// </summary>
    private async Task<bool> MeasureCoreAsync(int revision)
    {
        if (!_programActive) { Status = T("Enable the application with F1.", "Включите программу клавишей F1."); return false; }
        if (!EnsureLicense()) return false;
        IsBusy = true;
        try
        {
            var result = await _api.MeasureDistanceAsync(new MapMeasurementRequest
            {
                MapSlug = CalibrationSlug,
                ZoomLevel = ZoomLevel,
                Start = new MapPoint(PointAX, PointAY),
                End = new MapPoint(PointBX, PointBY)
            });
            if (revision != _measurementRevision)
            {
                return false;
            }
            // StoreDistance rejects NaN, infinities, zero and negatives.
            if (!StoreDistance(result.DistanceMeters))
            {
                Status = T("No valid distance was returned.", "Получено некорректное расстояние.");
                return false;
            }
            Status = T("Distance calculated by the server.", "Расстояние рассчитано сервером.");
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            if (revision == _measurementRevision)
            {
                Status = ex.Message;
            }
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Every server operation goes through this check; on failure it also explains the problem in
    /// Status.
    /// </summary>
    private bool EnsureLicense()
    {
        if (_license.IsActive) return true;
        Status = T("An active license is required for this operation.", "Для этой операции нужна активная лицензия.");
        return false;
    }

    /// <summary>
    /// Opening requires the program to be active, while closing is always allowed. The wheel
    /// remainder is dropped either way, so a partial notch does not carry across sessions.
    /// </summary>
    public void SetMapMode(bool active)
    {
        if (active && !_programActive)
        {
            return;
        }
        _wheelRemainder = 0;
        if (!active)
        {
            var wasActive = _mapModeActive;
            // Stopped is announced only if a pass was running while the map was actually open.
            if (wasActive && _calibrationSequenceActive) Step(CalibrationStepKind.Stopped);
            _mapModeActive = false;
            _captureTarget = '\0';
            ResetPath();
            _workflow = "manual";
            _calibrationSequenceActive = false;
            CaptureStatus = T("Map mode closed.", "Режим карты закрыт.");
            if (wasActive) Notify(T("Map closed", "Карта закрыта"), T("Application controls restored", "Управление программой восстановлено"), points: 2);
            UpdateSecretRoomsOverlay();
            return;
        }
        _mapModeActive = true;
        _calibrationSequenceActive = false;
        // The game's zoom speed may have changed since the last session, so the profile is re-read
        // on every open.
        RefreshZoomProfile();
        PrepareMeasurement();
        UpdateSecretRoomsOverlay();
        // Not awaited: on completion the load itself re-runs PrepareMeasurement or
        // ContinueCalibration, provided no capture is in progress.
        _ = LoadCalibrationsAsync();
    }

    /// <summary>
    /// Returns true only when a new pass starts; a second press while a pass is running stops it
    /// and falls back to measuring.
    /// </summary>
    public bool ToggleCalibration()
    {
        if (!_programActive || !_mapModeActive) return false;
        if (_calibrationSequenceActive)
        {
            Step(CalibrationStepKind.Stopped);
            _calibrationSequenceActive = false;
            ResetPath();
            PrepareMeasurement();
            Notify(T("Calibration stopped", "Калибровка остановлена"), CaptureStatus, points: 2);
            return false;
        }
        // Without a completed load the uncalibrated list would be wrong, so the press only starts
        // loading and asks the user to press again.
        if (!_calibrationsLoaded)
        {
            _ = LoadCalibrationsAsync();
            Notify(T("Calibrations are loading", "Калибровки загружаются"), T("Press F5 again in a moment", "Нажмите F5 ещё раз через секунду"), points: 2);
            return false;
        }
        if (UncalibratedZooms().Count == 0)
        {
            Notify(T("Map " + SelectedMapType + " is calibrated", "Карта " + SelectedMapType + " откалибрована"), T("All zooms are ready · reset calibration in the app", "Все зумы готовы · сбросить калибровку можно в приложении"), points: 2);
            return false;
        }
        // The pass starts wherever the player scrolled to; every other zoom is stepped in by mouse wheel.
        _calibrationSequenceActive = true;
        ResetPath();
        ContinueCalibration(true, lead: CalibrationStepKind.Started);
        return true;
    }

    /// <summary>
    /// Advances the pass to the lowest uncalibrated zoom. notify controls the toast; toast, when
    /// given, overrides whether a Step hint is raised; lead replaces the default step kind.
    /// </summary>
    private void ContinueCalibration(bool notify, string? title = null, CalibrationStepKind? lead = null, bool? toast = null)
    {
        var uncalibrated = UncalibratedZooms();
        var announce = toast ?? notify;
        if (uncalibrated.Count == 0)
        {
            if (announce) Step(CalibrationStepKind.Finished);
            _calibrationSequenceActive = false;
            PrepareMeasurement();
            Notify(T("Map " + SelectedMapType + " calibrated", "Карта " + SelectedMapType + " откалибрована"), T("All zooms are ready · ALT + RMB measures", "Все зумы готовы · ALT + ПКМ измеряет"), points: 2);
            return;
        }
        // Example: zooms 0–4 with 0 and 2 calibrated while the user is at zoom 3 gives
        // uncalibrated [1, 3, 4]. next is 1, so capture is disarmed and the prompt reads "scroll
        // to zoom 1 … Zooms left: 3".
        var next = uncalibrated[0];
        if (ZoomLevel != next)
        {
            _workflow = "manual";
            _captureTarget = '\0';
            CaptureStatus = T(
                $"Calibration · scroll to zoom {next} ({MapCalibrationData.GetZoomDisplayName(next, _zoomProfile.MaxZoom)}). Zooms left: {uncalibrated.Count}.",
                $"Калибровка · прокрутите колесо до зума {next} ({MapCalibrationData.GetZoomDisplayName(next, _zoomProfile.MaxZoom)}). Осталось зумов: {uncalibrated.Count}.");
            if (notify) Notify(title ?? T("Calibration", "Калибровка"), CaptureStatus, points: 2);
            if (announce) Step(lead ?? CalibrationStepKind.ScrollToZoom);
            return;
        }
        // Corner A starts at the zoom level being calibrated.
        _workflow = "calibrate";
        _captureTarget = 'A';
        // Sets KnownDistanceMeters to the square size of this zoom before corner A is clicked, so
        // the calibration request pairs the right length with the corners.
        ApplyZoomDistancePreset();
        var displayName = MapCalibrationData.GetZoomDisplayName(ZoomLevel, _zoomProfile.MaxZoom);
        var square = MapCalibrationData.GetSquareDisplayName(SquareMeters(ZoomLevel));
        CaptureStatus = T($"Calibration · {displayName}: ALT + RMB on corner A of {square}.", $"Калибровка · {displayName}: ALT + ПКМ по углу A {square}.");
        if (notify) Notify(title ?? T($"Calibration · zoom {ZoomLevel}", $"Калибровка · зум {ZoomLevel}"), T($"Select the corners of {square} · zooms left: {uncalibrated.Count}", $"Укажите углы {square} · осталось зумов: {uncalibrated.Count}"));
        if (announce) Step(lead ?? CalibrationStepKind.CornerA);
    }

    /// <summary>
    /// Switches to the "measure" workflow with A armed when the current zoom has a calibration;
    /// otherwise returns to "manual" with nothing armed and points to F5.
    /// </summary>
    private void PrepareMeasurement()
    {
        if (HasCalibration())
        {
            _workflow = "measure";
            _captureTarget = 'A';
            CaptureStatus = T($"Zoom {ZoomLevel} calibrated · hold ALT and RMB on points (up to {MapPathMeasurement.MaxPoints}) to measure the distance.", $"Зум {ZoomLevel} откалиброван · держите ALT и ПКМ по точкам (до {MapPathMeasurement.MaxPoints}) — расстояние.");
            return;
        }
        _workflow = "manual";
        _captureTarget = '\0';
        CaptureStatus = T($"Zoom {ZoomLevel} is not calibrated · F5 calibrates every remaining zoom in one pass.", $"Зум {ZoomLevel} не откалиброван · F5 откалибрует все оставшиеся зумы за один проход.");
    }

    private int _wheelRemainder;

    public void HandleWheel(int delta, int cursorX, int cursorY)
    {
        // The zoom before the step is kept so FollowWheel reacts only when the level actually
        // moved.
        var previousZoom = ZoomLevel;
        HandleWheel(delta);
        FollowWheel(previousZoom, cursorX, cursorY);
    }

    /// <summary>
    /// Converts raw wheel deltas into zoom steps. Outside map mode the zoom still changes, but no
    /// calibration or measurement prompt is updated.
    /// </summary>
    public void HandleWheel(int delta)
    {
        if (!_programActive || delta == 0)
        {
            return;
        }
        // The shared logic normalizes trackpad and free-spin values into comfortable zoom steps;
        // the remainder is kept between events so a soft scroll still moves the very next tick.
        _wheelRemainder += delta;
        // 120 is one standard wheel notch. Two deltas of 60 give steps 0 then 1 with remainder 0.
        // A delta of -150 gives steps -1 (integer division truncates toward zero) and remainder
        // -30.
        var steps = _wheelRemainder / 120;
        _wheelRemainder %= 120;
        // Clamped to the current profile's range. When the clamp leaves the zoom unchanged the
        // method returns early, and the remainder keeps only the partial notch.
        var next = Math.Clamp(ZoomLevel + steps, ZoomLevels.Min(), ZoomLevels.Max());
        if (next == ZoomLevel)
        {
            return;
        }
        ZoomLevel = next;
        if (!_mapModeActive)
        {
            return;
        }
        if (_calibrationSequenceActive) ContinueCalibration(false, toast: true);
        else PrepareMeasurement();
    }

    [RelayCommand]
    private void ArmCaptureA()
    {
        if (!_programActive)
        {
            return;
        }
        // Manual arming works in any workflow. In "measure" the click still goes to the path
        // builder, because the workflow is checked before the target.
        _captureTarget = 'A';
        CaptureStatus = T("Waiting: hold ALT and press RMB on point A.", "Ожидание: удерживайте ALT и нажмите ПКМ на точке A.");
    }

    [RelayCommand]
    private void ArmCaptureB()
    {
        if (!_programActive)
        {
            return;
        }
        _captureTarget = 'B';
        CaptureStatus = T("Waiting: hold ALT and press RMB on point B.", "Ожидание: удерживайте ALT и нажмите ПКМ на точке B.");
    }

    /// <summary>
    /// The work is queued onto the application dispatcher at Input priority so all state is touched
    /// on the UI thread. _programActive is checked again inside because it can change before the
    /// queued callback runs.
    /// </summary>
    private void OnAltRightClick(object? sender, ScreenPoint point)
    {
        if (!_programActive)
            return;
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // While map mode is open, clicks elsewhere remain fully local. Ignore them until the game
            // window is in front again.
            if (!_programActive || (_mapModeActive && _gameWindow is not null && !_gameWindow.IsGameInFront()))
            {
                return;
            }
            // With nothing armed, a click outside map mode is ignored. During a pass it repeats
            // the scroll hint; otherwise it warns only when the zoom is uncalibrated.
            if (_captureTarget == '\0')
            {
                if (!_mapModeActive)
                {
                    return;
                }
                if (_calibrationSequenceActive)
                {
                    Notify(T("Calibration", "Калибровка"), CaptureStatus);
                    Step(CalibrationStepKind.ScrollToZoom);
                    return;
                }
                if (!HasCalibration())
                {
                    Notify(T($"Zoom {ZoomLevel} is not calibrated", $"Зум {ZoomLevel} не откалиброван"), T("F5 — calibrate zooms", "F5 — калибровка зумов"));
                }
                return;
            }
            // The "measure" workflow builds a multi-point path rather than an A/B pair.
            if (_workflow == "measure")
            {
                AddPathPoint(point);
                return;
            }
            var isCalibration = _workflow == "calibrate";
            // The second corner of the test run is snapped onto A's screen row: horizontal on-map
            // distances are then exact pixel differences, so the 1x1 square reads back as exactly 1000 m.
            if (isCalibration && _calibrationSequenceActive && _captureTarget == 'B') point = point with { Y = PointAY };
            // Capturing A arms B and, during a pass, raises the CornerB hint. Capturing B disarms
            // capture and hands the pair to HandlePairAsync.
            if (_captureTarget == 'A')
            {
                PointAX = point.X;
                PointAY = point.Y;
                _captureTarget = 'B';
                if (isCalibration && _calibrationSequenceActive) Step(CalibrationStepKind.CornerB);
                CaptureStatus = T($"Point A: {point.X}, {point.Y}. ALT + RMB on point B.", $"Точка A: {point.X}, {point.Y}. ALT + ПКМ по точке B.");
                Notify(isCalibration ? T($"Calibration · point A · zoom {ZoomLevel}", $"Калибровка · точка A · зум {ZoomLevel}") : T($"Measurement · point A · zoom {ZoomLevel}", $"Измерение · точка A · зум {ZoomLevel}"), T($"Coordinates {point.X}, {point.Y}", $"Координаты {point.X}, {point.Y}"));
            }
            else
            {
                PointBX = point.X;
                PointBY = point.Y;
                _captureTarget = '\0';
                CaptureStatus = T($"Point B: {point.X}, {point.Y}. Calculating…", $"Точка B: {point.X}, {point.Y}. Выполняется расчёт…");
                Notify(isCalibration ? T($"Calibration · point B · zoom {ZoomLevel}", $"Калибровка · точка B · зум {ZoomLevel}") : T($"Measurement · point B · zoom {ZoomLevel}", $"Измерение · точка B · зум {ZoomLevel}"), T($"Coordinates {point.X}, {point.Y}", $"Координаты {point.X}, {point.Y}"));
                // Not awaited. HandlePairAsync reads _workflow to decide between saving a
                // calibration and asking the server for a distance.
                _ = HandlePairAsync();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Cycles 8x8 → 4x4 → 3x3 → 2x2 → 8x8. An unknown current value gives index -1, and (−1 + 1 +
    /// 4) % 4 = 0 selects 8x8.
    /// </summary>
    public void SelectNextMap()
    {
        if (!_programActive || !_mapModeActive)
            return;
        var index = Array.IndexOf(MapTypes.ToArray(), SelectedMapType);
        // The assignment runs OnSelectedMapTypeChanged, which updates CaptureStatus before the
        // toast below reads it.
        SelectedMapType = MapTypes[(index + 1 + MapTypes.Count) % MapTypes.Count];
        // The new map has its own set of calibrations, so a running pass recomputes which zoom
        // comes next.
        if (_calibrationSequenceActive) ContinueCalibration(false, toast: true);
        Notify(T("Map " + SelectedMapType, "Карта " + SelectedMapType), CaptureStatus);
    }

    public void ClearMeasurement(bool notify = true)
    {
        if (!_programActive)
        {
            return;
        }
        PointAX = PointAY = PointBX = PointBY = 0;
        ResetPath();
        ClearDistance();
        Result = T("Points not set", "Точки не заданы");
        // A is re-armed only in map mode under the calibrate or measure workflows; in manual mode
        // the user arms points with the commands.
        _captureTarget = _mapModeActive && _workflow is "calibrate" or "measure" ? 'A' : '\0';
        CaptureStatus = _captureTarget == 'A'
            ? T("Points cleared. ALT + RMB on point A.", "Точки очищены. ALT + ПКМ по точке A.")
            : T("Points cleared.", "Точки очищены.");
        if (notify && _mapModeActive)
        {
            Notify(T("Points cleared", "Точки очищены"), CaptureStatus);
        }
    }

    [RelayCommand]
    private void RequestResetCurrent()
    {
        PendingReset = "zoom";
        ResetPrompt = T($"Delete calibration for {SelectedMapType}, zoom {ZoomLevel}?", $"Удалить калибровку карты {SelectedMapType}, зум {ZoomLevel}?");
    }

    [RelayCommand]
    private void RequestResetMap()
    {
        PendingReset = "map";
        ResetPrompt = T("Delete all calibrations for " + SelectedMapType + "?", "Удалить все калибровки карты " + SelectedMapType + "?");
    }

    [RelayCommand]
    private void CancelReset()
    {
        PendingReset = null;
    }

    /// <summary>
    /// The slug and zoom are read before awaiting, so the cache removal below matches what the
    /// server was asked to delete even if the user changes map or zoom meanwhile.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmResetAsync()
    {
        if (PendingReset is null || !EnsureLicense())
        {
            return;
        }
        IsBusy = true;
        try
        {
            var slug = CalibrationSlug;
            var zoom = ZoomLevel;
            var resetMap = PendingReset == "map";
            var deleted = resetMap
                ? await _api.ResetMapCalibrationsAsync(slug)
                : await _api.ResetMapCalibrationAsync(slug, zoom);
            // Bumped so a load fetched before the reset cannot restore the deleted entries.
            _calibrationRevision++;
            if (resetMap)
            {
                // Every key with the "slug|" prefix is removed; ToArray copies the keys first so
                // the dictionary is not modified while being enumerated.
                foreach (var key in _calibrations.Keys.Where(key => key.StartsWith(slug + "|", StringComparison.OrdinalIgnoreCase)).ToArray())
                {
                    _calibrations.Remove(key);
                }
            }
            else
            {
                _calibrations.Remove(CalibrationKey(slug, zoom));
            }
            PendingReset = null;
            UpdateCalibrationState();
            // Measurement is re-prepared only when the reset touched the map and zoom on screen
            // and no pass is running, so the visible prompt stays accurate.
            if (_mapModeActive && !_calibrationSequenceActive && slug == CalibrationSlug && (resetMap || zoom == ZoomLevel))
            {
                ResetPath();
                PrepareMeasurement();
            }
            // deleted is the count the server reported; 0 is shown as "no saved calibrations
            // found".
            Status = deleted > 0 ? T($"Calibrations deleted: {deleted}.", $"Удалено калибровок: {deleted}.") : T("No saved calibrations found.", "Сохранённых калибровок не найдено.");
            Notify(T("Calibration reset", "Калибровка сброшена"), resetMap ? T("Map " + SelectedMapType + " · all zooms", "Карта " + SelectedMapType + " · все зумы") : T($"Map {SelectedMapType} · zoom {ZoomLevel}", $"Карта {SelectedMapType} · зум {ZoomLevel}"));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Status = ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Completes a captured A/B pair. In "calibrate" it saves the square and advances the pass; in
    /// any other workflow it asks the server for the distance between A and B.
    /// </summary>
    private async Task HandlePairAsync()
    {
        if (!_programActive)
        {
            return;
        }
        // The second point completes a calibration acquisition before calculating, saving or acknowledging it.
        if (_workflow == "calibrate")
        {
            var zoomName = MapCalibrationData.GetZoomDisplayName(ZoomLevel, _zoomProfile.MaxZoom);
            // If the revision moves during the save, the pair was overtaken by a reset or a newer
            // capture, and the pass is not advanced.
            var revision = _measurementRevision;
            await CalibrateAsync();
            if (!_programActive || !_calibrationSequenceActive || revision != _measurementRevision)
                return;
            if (!HasCalibration())
            {
                // The test run could not be saved: the same square is offered once more.
                _captureTarget = 'A';
                CaptureStatus = T("Calibration was not saved. ALT + RMB on corner A again.", "Калибровка не сохранена. Снова ALT + ПКМ по углу A.");
                Notify(T("Calibration not saved", "Калибровка не сохранена"), Status);
                Step(CalibrationStepKind.NotSaved);
                return;
            }
            // Moves on to the next uncalibrated zoom, announcing that the current one is done.
            ContinueCalibration(true, T(zoomName + " calibrated", zoomName + " откалиброван"), lead: CalibrationStepKind.ZoomDone);
            return;
        }
        // A fresh revision makes any earlier measurement reply stale.
        var measurementRevision = ++_measurementRevision;
        var measured = await MeasureCoreAsync(measurementRevision);
        if (!_programActive || measurementRevision != _measurementRevision)
        {
            return;
        }
        // A is re-armed when map mode is closed or in "measure"; during an open map in "manual"
        // mode nothing is armed.
        _captureTarget = !_mapModeActive || _workflow == "measure" ? 'A' : '\0';
        if (!measured)
        {
            CaptureStatus = Status;
            return;
        }
        CaptureStatus = T($"Measurement for zoom {ZoomLevel} is ready. ALT + RMB sets point A.", $"Измерение для зума {ZoomLevel} готово. ALT + ПКМ установит точку A.");
        // Passing the distance makes Notify count this as a measurement use.
        Notify(T($"Measurement · zoom {ZoomLevel}", $"Измерение · зум {ZoomLevel}"), Result, _lastMeasuredMeters);
    }

    /// <summary>
    /// The square size comes from the current map, zoom and stored scales through SquareMeters.
    /// </summary>
    private void ApplyZoomDistancePreset()
    {
        KnownDistanceMeters = SquareMeters(ZoomLevel);
    }

    // Ascending zoom order: calibration steps from zoom 0 through the map.
    private List<int> UncalibratedZooms()
        => ZoomLevels.Where(zoom => !PixelsPerKm(zoom).HasValue).OrderBy(zoom => zoom).ToList();

    /// <summary>
    /// Rejects NaN, infinities, zero and negative scales, so the cache never reports an unusable
    /// calibration.
    /// </summary>
    private static bool ValidScale(double scale) => double.IsFinite(scale) && scale > 0;

    /// <summary>
    /// ZoomRows and CalibratedSummary are computed on read, so their change notifications are
    /// raised here explicitly.
    /// </summary>
    private void UpdateCalibrationState()
    {
        CalibrationState = HasCalibration() ? T($"Zoom {ZoomLevel} calibrated", $"Зум {ZoomLevel} откалиброван") : T($"Zoom {ZoomLevel} not calibrated", $"Зум {ZoomLevel} не откалиброван");
        OnPropertyChanged(nameof(ZoomRows));
        OnPropertyChanged(nameof(CalibratedSummary));
    }

    /// <summary>
    /// Rebuilt on every read: one row per zoom of the current profile, with its display name,
    /// square name and calibrated flag.
    /// </summary>
    public IReadOnlyList<MapZoomRow> ZoomRows => ZoomLevels.Select(zoom => new MapZoomRow(
        zoom,
        MapCalibrationData.GetZoomDisplayName(zoom, _zoomProfile.MaxZoom),
        MapCalibrationData.GetSquareDisplayName(SquareMeters(zoom)),
        PixelsPerKm(zoom).HasValue)).ToList();

    /// <summary>
    /// Stays at the default profile until RefreshZoomProfile reads the game setting.
    /// </summary>
    private MapZoomProfile _zoomProfile = MapZoomProfile.Default;
    [ObservableProperty] private string _zoomProfileText = string.Empty;

    /// <summary>
    /// The game setting is re-read on every call, but the dependent state is rebuilt only when the
    /// resulting profile differs from the current one.
    /// </summary>
    public void RefreshZoomProfile()
    {
        var profile = MapZoomProfile.For(PubgSettingsReader.ReadWorldMapZoomSpeed());
        var speedChanged = profile != _zoomProfile;
        _zoomProfile = profile;
        ZoomProfileText = T($"PUBG map zoom speed {profile.Speed} · zooms 0–{profile.MaxZoom}", $"Скорость зума карты в PUBG: {profile.Speed} · зумы 0–{profile.MaxZoom}");
        if (!speedChanged) return;
        ResetPath();
        _wheelRemainder = 0;
        OnPropertyChanged(nameof(ZoomLevels));
        // A lower maximum, for example 4 after 6, pulls a zoom of 6 down to 4; that assignment
        // also runs OnZoomLevelChanged.
        if (ZoomLevel > profile.MaxZoom) ZoomLevel = profile.MaxZoom;
        ApplyZoomDistancePreset();
        UpdateCalibrationState();
        UpdateSecretRoomsOverlay();
    }

    /// <summary>
    /// Collects the valid stored scales of the current map slug keyed by zoom, then lets the
    /// profile choose the square size from the map size, the physical screen height and those
    /// scales.
    /// </summary>
    private int SquareMeters(int zoom)
    {
        var prefix = CalibrationSlug + "|";
        var scales = _calibrations
            .Where(entry => entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && ValidScale(entry.Value.PixelsPerKilometer))
            .ToDictionary(
                entry => entry.Value.ZoomLevel,
                entry => entry.Value.PixelsPerKilometer);
        // For "8x8", SizeKm gives 8.
        return _zoomProfile.SquareMeters(SizeKm(SelectedMapType), zoom, ScreenHeightPixels(), scales);
    }

    // The physical screen height: the logical height multiplied by the DPI scaling of the main window.
    private static int ScreenHeightPixels() => (int)Math.Round(
        SystemParameters.PrimaryScreenHeight
        * (Application.Current?.MainWindow is { } window ? PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M22 ?? 1 : 1));

    // On-screen accuracy depends entirely on the current speed: zooms measured under another speed
    // stay stored but are hidden from this machine until that speed comes back.
    private int CalibratedCountAtCurrentSpeed()
        => _calibrations.Values.Count(value => MapTypes.Any(map => string.Equals(value.MapSlug, _zoomProfile.CalibrationSlug(map), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Counts calibrated rows of the current map and profile; for example, 3 calibrated of 7 zooms
    /// reads "3 of 7 zooms".
    /// </summary>
    public string CalibratedSummary
    {
        get
        {
            var rows = ZoomRows;
            var calibrated = rows.Count(row => row.Calibrated);
            return T($"{calibrated} of {rows.Count} zooms", $"{calibrated} из {rows.Count} масштабов");
        }
    }

    // A load that is still running is shared instead of doing the whole request again.
    public Task LoadCalibrationsAsync() => _calibrationLoad is { IsCompleted: false } inFlight
        ? inFlight
        : _calibrationLoad = LoadCalibrationsCoreAsync();

    /// <summary>
    /// The profile is refreshed first so the slug and ZoomLevels match the game setting before the
    /// cache is filled. Without an active license nothing is fetched and _calibrationsLoaded stays
    /// false.
    /// </summary>
    private async Task LoadCalibrationsCoreAsync()
    {
        RefreshZoomProfile();
        if (!_license.IsActive) return;
        try
        {
            var revision = _calibrationRevision;
            var calibrations = await _api.GetMapCalibrationsAsync();
            // A save or reset during the fetch makes the snapshot older than the cache, so it is
            // dropped and the loaded flag is left as it was.
            if (revision != _calibrationRevision)
                return;
            // The whole cache is replaced, including entries for other zoom speeds, which
            // PixelsPerKm ignores.
            _calibrations.Clear();
            foreach (var calibration in calibrations)
            {
                _calibrations[CalibrationKey(calibration.MapSlug, calibration.ZoomLevel)] = calibration;
            }
            _calibrationsLoaded = true;
            // The total counts every map type times the current zoom count; for example, 4 maps ×
            // 7 zooms = 28.
            var total = MapTypes.Count * ZoomLevels.Count;
            Status = T($"Calibrations loaded from server · {CalibratedCountAtCurrentSpeed()}/{total}", $"Калибровки загружены с сервера · {CalibratedCountAtCurrentSpeed()}/{total}");
            UpdateCalibrationState();
            UpdateSecretRoomsOverlay();
            // Prompts are refreshed only when no B is pending and no path is being built, so a
            // load does not interrupt a capture.
            if (_mapModeActive && _captureTarget != 'B' && _path.Count == 0)
            {
                if (_calibrationSequenceActive) ContinueCalibration(false);
                else PrepareMeasurement();
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Status = T("Unable to load calibrations · " + ex.Message, "Не удалось загрузить калибровки · " + ex.Message);
        }
    }

    public void RefreshLocalization()
    {
        UpdateCalibrationState();
        if (!_mapModeActive) CaptureStatus = T("Capture points with ALT + RMB while map mode is active.", "В режиме карты точки устанавливаются через ALT + ПКМ.");
        // Result is re-translated only while it still shows the placeholder in either language, so
        // a measured distance is left untouched.
        if (Result is "Points not set" or "Точки не заданы") Result = T("Points not set", "Точки не заданы");
    }

    private void Notify(string title, string text, double? distance = null, int points = 2)
    {
        // A usage is counted only when a positive distance accompanies the toast.
        if (distance is > 0) UsageCounters.AddMapMeasure();
        RaiseNotification(title, text, distance, points);
    }

    private void RaiseNotification(string title, string text, double? distance, int points)
    {
        // The current map and zoom travel with every notification.
        NotificationRequested?.Invoke(this, new MapNotificationEventArgs(title, text, distance, SelectedMapType, ZoomLevel, points));
    }

    public bool IsMapModeActive => _mapModeActive;
    public bool IsCalibrationActive => _calibrationSequenceActive;

    /// <summary>
    /// True only while a pass is in the calibrate workflow with a corner armed and no request
    /// running. IsBusy and CaptureStatus changes re-raise it because they accompany each
    /// transition.
    /// </summary>
    public bool CanUsePrecisionCalibration =>
        _programActive && _mapModeActive && _calibrationSequenceActive && _workflow == "calibrate" &&
        _captureTarget is 'A' or 'B' && !IsBusy;
    /// <summary>
    /// While B is armed this is A's row, the same row B is snapped onto during a pass.
    /// </summary>
    internal int? PrecisionAnchorY => _captureTarget == 'B' ? PointAY : null;
    internal char PrecisionPoint => _captureTarget;

    // Warm hints for the calibration walkthrough: the current zoom, how many are left, and the next one.
    private void Step(CalibrationStepKind kind)
    {
        // next is the lowest uncalibrated zoom, or the current one when none are left. With 7
        // zooms and 2 pending, the hint reports 5 of 7 done, plus the square size for next and
        // whether the user is already there.
        var pending = UncalibratedZooms();
        var next = pending.Count > 0 ? pending[0] : ZoomLevel;
        CalibrationStepRequested?.Invoke(this, new CalibrationStep(kind, SelectedMapType, ZoomLevel, next, ZoomLevels.Count - pending.Count, ZoomLevels.Count, SquareMeters(next), ZoomLevel == next));
    }

    /// <summary>
    /// For example, map "x" at zoom 3 becomes "x|3"; the "|" separator is also what reset and
    /// SquareMeters use as a prefix.
    /// </summary>
    private static string CalibrationKey(string map, int zoom) => $"{map}|{zoom}";
    private static bool En => LocalizationService.Instance.IsEnglish;
    /// <summary>
    /// Static, so field initializers take the language active at construction; RefreshLocalization
    /// re-applies the texts that depend on it.
    /// </summary>
    private static string T(string english, string russian) => En ? english : russian;

    public double? MeasuredDistanceMeters => _lastMeasuredMeters;

    /// <summary>
    /// Formats with N0; for example, 1234.6 shows as "1,235 m" under an English culture. It also
    /// raises MeasuredDistanceMeters.
    /// </summary>
    private bool StoreDistance(double meters)
    {
        if (!double.IsFinite(meters) || meters <= 0)
        {
            return false;
        }
        Result = $"{meters:N0} m";
        SetProperty(ref _lastMeasuredMeters, meters, nameof(MeasuredDistanceMeters));
        return true;
    }

    /// <summary>
    /// Result is reset only when a distance was actually stored, so other Result text, such as a
    /// calibration scale, survives when there is nothing to clear.
    /// </summary>
    private void ClearDistance()
    {
        if (!SetProperty(ref _lastMeasuredMeters, null, nameof(MeasuredDistanceMeters)))
        {
            return;
        }
        Result = T("Points not set", "Точки не заданы");
    }

    /// <summary>
    /// The scale is looked up fresh when the path is empty or has MaxPoints points (where the
    /// status says the next click starts a new path); otherwise the scale pinned when the path
    /// began is reused.
    /// </summary>
    private void AddPathPoint(ScreenPoint point)
    {
        // The distance comes from the path itself: successive points are joined,
        // so the total is the route through all of them.
        var scale = _path.Count == 0 || _path.Count == MapPathMeasurement.MaxPoints
            ? PixelsPerKm(ZoomLevel)
            : _pathScale;
        // An uncalibrated zoom switches the view back to manual and tells the user to calibrate.
        if (scale is not { } pixelsPerKm)
        {
            PrepareMeasurement();
            Notify(T($"Zoom {ZoomLevel} is not calibrated", $"Зум {ZoomLevel} не откалиброван"), T("F5 — calibrate zooms", "F5 — калибровка зумов"));
            return;
        }
        // When Add reports the point as accepted, the scale is pinned and the revision bumped,
        // making any pending server measurement stale.
        if (_path.Add(point.X, point.Y, ZoomLevel))
        {
            _pathScale = pixelsPerKm;
            _measurementRevision++;
        }
        // The path stays "open" while ALT is held; releasing ALT closes it on the next tick.
        WatchAltRelease();
        var letter = MapPathMeasurement.Letter(_path.Count - 1);
        // The first point only records A and clears B; no distance exists yet.
        if (_path.Count == 1)
        {
            PointAX = point.X;
            PointAY = point.Y;
            PointBX = PointBY = 0;
            CaptureStatus = T($"Point A: {point.X}, {point.Y}. Keep ALT held · RMB on the next point (up to {MapPathMeasurement.MaxPoints}).", $"Точка A: {point.X}, {point.Y}. Держите ALT · ПКМ по следующей точке (до {MapPathMeasurement.MaxPoints}).");
            Notify(T($"Point A · zoom {ZoomLevel}", $"Точка A · зум {ZoomLevel}"), T("Hold ALT · RMB on the next point", "Держите ALT · ПКМ по следующей точке"));
            return;
        }
        PointBX = point.X;
        PointBY = point.Y;
        // The distance covers the total pixel length of the route through all points, converted
        // with the pinned pixels-per-kilometer.
        var meters = MapPathMeasurement.Meters(_path.TotalPixels, pixelsPerKm);
        if (!StoreDistance(meters))
        {
            return;
        }
        var path = MapDistanceToastService.PathText(_path.Count);
        // Below MaxPoints the status invites the next point's letter; at MaxPoints it says the
        // next click starts a new path.
        CaptureStatus = _path.Count < MapPathMeasurement.MaxPoints
            ? T($"{path}: {Result}. Keep ALT held for point {MapPathMeasurement.Letter(_path.Count)} or release it.", $"{path}: {Result}. Держите ALT для точки {MapPathMeasurement.Letter(_path.Count)} или отпустите.")
            : $"{path}: {Result}. " + T("The next ALT + RMB starts a new path.", "Следующий ALT + ПКМ начнёт новый путь.");
        Status = T("Distance calculated from the zoom calibration.", "Расстояние рассчитано по калибровке зума.");
        Notify(T($"Measurement · point {letter} · zoom {ZoomLevel}", $"Измерение · точка {letter} · зум {ZoomLevel}"), $"{path} · {Result}", meters, _path.Count);
    }

    // Releasing ALT ends the path being built. An unfinished A is dropped so stale dots are not left
    // on the map; that single point was never measured, so nothing is lost.
    private void WatchAltRelease()
    {
        // Created once and reused. Every 100 ms at Background priority it polls ALT on the
        // dispatcher of the calling thread, which here is the UI thread.
        _altTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            (_, _) =>
            {
                if ((GetAsyncKeyState(VkMenu) & 0x8000) != 0)
                    return;
                CloseOpenPath();
            }, Dispatcher.CurrentDispatcher);
        _altTimer.Start();
    }

    /// <summary>
    /// Always stops polling and clears the path and its pinned scale. The A coordinates are dropped
    /// and a toast is shown only when exactly one point was placed while measuring on an open map.
    /// </summary>
    private void CloseOpenPath()
    {
        _altTimer?.Stop();
        var droppedFirst = _path.Count == 1;
        _path.Clear();
        _pathScale = null;
        if (!droppedFirst || !_programActive || !_mapModeActive || _workflow != "measure")
            return;
        PointAX = PointAY = 0;
        CaptureStatus = T("ALT was released before the second point · point A dropped.", "ALT отпущен до второй точки · точка A сброшена.");
        Notify(T("Point A dropped", "Точка A сброшена"), T("Hold ALT between the points", "Держите ALT между точками"));
    }

    internal void EndMeasurementPath() => CloseOpenPath();

    /// <summary>
    /// Unlike CloseOpenPath, this bumps the revision so pending replies are ignored; it leaves the
    /// point coordinates and the toast alone.
    /// </summary>
    private void ResetPath()
    {
        _measurementRevision++;
        _altTimer?.Stop();
        _path.Clear();
        _pathScale = null;
    }

    /// <summary>
    /// Calibrations, square sizes and paths all depend on the map type, so each is refreshed here.
    /// </summary>
    partial void OnSelectedMapTypeChanged(string value)
    {
        ClearDistance();
        ResetPath();
        ApplyZoomDistancePreset();
        UpdateCalibrationState();
        if (_mapModeActive && !_calibrationSequenceActive) PrepareMeasurement();
        // A region of another size follows the map type to the first region of that size.
        if (SelectedSecretMap is { } current && !string.Equals(current.Size, value, StringComparison.OrdinalIgnoreCase))
            SelectedSecretMap = SecretRoomCatalog.Maps.FirstOrDefault(candidate => string.Equals(candidate.Size, value, StringComparison.OrdinalIgnoreCase)) ?? current;
        // Clearing the tracked type makes EnsureTracker re-anchor the overlay to the new map's
        // square.
        _trackedMapType = null;
        UpdateSecretRoomsOverlay();
    }

    /// <summary>
    /// A path's pixels are only comparable at one zoom, so a zoom change drops it; the square
    /// preset and state follow the new level.
    /// </summary>
    partial void OnZoomLevelChanged(int value)
    {
        ResetPath();
        ApplyZoomDistancePreset();
        UpdateCalibrationState();
    }

    /// <summary>
    /// Busy state is part of the precision flag, so it is re-raised on every change.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanUsePrecisionCalibration));

    partial void OnCaptureStatusChanged(string value) => OnPropertyChanged(nameof(CanUsePrecisionCalibration));

    // --- Secret rooms: a per-map set of rooms, pinned over the open map ---------

    private readonly MapViewportTracker _tracker = new();
    /// <summary>
    /// Set in InitializeSecretRooms; each handler that persists settings checks it for null first.
    /// </summary>
    private ClientSettingsService? _settingsService;
    private MouseCaptureService? _mouseCapture;
    private SecretRoomsOverlayWindow? _roomsWindow;
    private SecretMapPickerWindow? _mapPicker;
    private DispatcherTimer? _roomsTimer;
    /// <summary>
    /// Counts overlay ticks; every tenth tick may start a grid detection.
    /// </summary>
    private int _roomsTicks;
    /// <summary>
    /// Stays true while a detection runs, so detections never overlap.
    /// </summary>
    private bool _detecting;
    /// <summary>
    /// The map type the tracker was last anchored for; null forces EnsureTracker to re-anchor.
    /// </summary>
    private string? _trackedMapType;

    [ObservableProperty] private bool _secretRoomsEnabled;
    [ObservableProperty] private SecretRoomMap? _selectedSecretMap;
    [ObservableProperty] private bool _secretRoomsShown = true;
    [ObservableProperty] private string _secretRoomsStatus = string.Empty;

    /// <summary>All maps grouped by grid size, for the grouped region picker.</summary>
    public ICollectionView SecretRoomMaps { get; private set; } = CollectionViewSource.GetDefaultView(Array.Empty<SecretRoomMap>());

    /// <summary>
    /// The backing fields are set directly below so the change handlers do not save settings or
    /// switch the map type during construction.
    /// </summary>
    private void InitializeSecretRooms(ClientSettingsService settings, MouseCaptureService mouseCapture)
    {
        _settingsService = settings;
        _mouseCapture = mouseCapture;
        BuildSecretRoomMaps();
        // The catalog can arrive later; pick the region up the moment it lands.
        SecretRoomCatalog.Loaded += () => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            BuildSecretRoomMaps();
            SelectedSecretMap = SecretRoomCatalog.Find(_settingsService?.Current.SecretRoomsMap) ?? SecretRoomCatalog.Maps.FirstOrDefault();
            UpdateSecretRoomsStatus();
        });
        _secretRoomsEnabled = settings.Current.SecretRoomsEnabled;
        _selectedSecretMap = SecretRoomCatalog.Find(settings.Current.SecretRoomsMap) ?? SecretRoomCatalog.Maps.FirstOrDefault();
        UpdateSecretRoomsStatus();
    }

    /// <summary>Groups the region list by map size; each region appears once, under its own size.</summary>
    private void BuildSecretRoomMaps()
    {
        // A new view is built each time and announced, so a later catalog replaces the grouping
        // entirely.
        var view = new CollectionViewSource { Source = SecretRoomCatalog.Maps };
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SecretRoomMap.SizeGroup)));
        SecretRoomMaps = view.View;
        OnPropertyChanged(nameof(SecretRoomMaps));
    }

    /// <summary>
    /// Persists the switch without awaiting the save, then shows or hides the overlay.
    /// </summary>
    partial void OnSecretRoomsEnabledChanged(bool value)
    {
        if (_settingsService is null) return;
        _settingsService.Current.SecretRoomsEnabled = value;
        _ = _settingsService.SaveAsync();
        UpdateSecretRoomsOverlay();
    }

    /// <summary>
    /// Persists the region id and moves the map grid to the region's size. That assignment runs
    /// OnSelectedMapTypeChanged, which finds the sizes equal and keeps this region, so the two
    /// handlers do not loop.
    /// </summary>
    partial void OnSelectedSecretMapChanged(SecretRoomMap? value)
    {
        if (value is null || _settingsService is null) return;
        _settingsService.Current.SecretRoomsMap = value.Id;
        _ = _settingsService.SaveAsync();
        // Switching the region by hand is also a request to work on that map's own grid.
        if (!string.Equals(SelectedMapType, value.Size, StringComparison.OrdinalIgnoreCase)) SelectedMapType = value.Size;
        _trackedMapType = null;
        UpdateSecretRoomsOverlay();
    }

    /// <summary>Shows or hides the rooms without disabling the feature.</summary>
    public void ToggleSecretRooms()
    {
        // Only acts while the feature is enabled and the map is open; the feature setting itself
        // is left unchanged.
        if (!SecretRoomsEnabled || !_mapModeActive) return;
        SecretRoomsShown = !SecretRoomsShown;
        UpdateSecretRoomsOverlay();
        Notify(T("Secret rooms", "Секретные комнаты"), SecretRoomsShown ? T("Shown", "Показаны") : T("Hidden", "Скрыты"));
    }

    /// <summary>The calibrated scale of a zoom on the current map; null when it is unknown.</summary>
    public double? PixelsPerKm(int zoom)
        => _calibrations.TryGetValue(CalibrationKey(CalibrationSlug, zoom), out var calibration) && ValidScale(calibration.PixelsPerKilometer)
            ? calibration.PixelsPerKilometer
            : null;

    /// <summary>
    /// The overlay requires the feature, its visibility, an open map, an active program and zoom 0.
    /// Otherwise the rooms window and its timer are hidden and stopped, while the picker follows
    /// show alone, so a region can still be chosen when none is selected.
    /// </summary>
    private void UpdateSecretRoomsOverlay()
    {
        var show = SecretRoomsEnabled && SecretRoomsShown && _mapModeActive && _programActive && ZoomLevel == 0;
        if (!show || SelectedSecretMap is null)
        {
            if (_mouseCapture is not null) _mouseCapture.TrackMapDrag = false;
            _roomsTimer?.Stop();
            _roomsWindow?.Hide();
            UpdateMapPicker(show);
            return;
        }
        EnsureTracker();
        // Created once and reused across shows.
        _roomsWindow ??= new SecretRoomsOverlayWindow();
        if (!_roomsWindow.IsVisible) _roomsWindow.Show();
        UpdateMapPicker(true);
        if (_mouseCapture is not null) _mouseCapture.TrackMapDrag = false;
        if (_roomsTimer is null)
        {
            // A 33 ms interval at Render priority gives roughly thirty redraws per second.
            _roomsTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            _roomsTimer.Tick += (_, _) => OnRoomsTick();
        }
        _roomsTimer.Start();
        RedrawRooms();
    }

    /// <summary>
    /// Anchors the tracker to the whole map square once zoom 0 is calibrated, using the stored
    /// grid corner of the map type when there is one.
    /// </summary>
    private void EnsureTracker()
    {
        // The zoom 0 scale is the reference, because zoom 0 frames the whole map square.
        var reference = PixelsPerKm(0);
        var switched = !string.Equals(_trackedMapType, SelectedMapType, StringComparison.OrdinalIgnoreCase);
        if (reference is null)
        {
            // Not calibrated yet: restart identification from scratch once calibration lands.
            _trackedMapType = null;
            UpdateSecretRoomsStatus();
            return;
        }
        // Re-anchors when the map type changed, when the tracker is not ready yet, or at zoom 0.
        if (switched || !_tracker.IsReady || ZoomLevel == 0)
        {
            // Zoom 0 still frames the whole map, so the calibrated viewport is the map square.
            var (width, height) = PhysicalScreen();
            // A stored corner is used only when it holds exactly two values; otherwise null is
            // passed.
            _tracker.ResetToWholeMap(width, height, SizeKm(SelectedMapType), reference.Value,
                _settingsService?.Current.MapGridCorners is { } stored && stored.TryGetValue(SelectedMapType, out var corner) && corner.Length == 2
                    ? new System.Windows.Point(corner[0], corner[1])
                    : null);
            _trackedMapType = SelectedMapType;
            if (ZoomLevel > 0 && PixelsPerKm(ZoomLevel) is { } scale) _tracker.ZoomAt(ZoomLevel, scale, new System.Windows.Point(width / 2d, height / 2d));
        }
        UpdateSecretRoomsStatus();
    }

    /// <summary>
    /// Applies the mouse drag accumulated since the last tick, starts a detection on every tenth
    /// tick (about every 330 ms) when none is running, and redraws.
    /// </summary>
    private void OnRoomsTick()
    {
        if (_mouseCapture is not null)
        {
            var (dx, dy) = _mouseCapture.TakeMapDrag();
            if (dx != 0 || dy != 0) _tracker.Pan(dx, dy);
        }
        // The grid hairlines are sampled on a worker thread; the result only nudges the pan by a fraction.
        if (++_roomsTicks % 10 == 0 && !_detecting && _tracker.IsReady)
        {
            _detecting = true;
            _ = DetectGridAsync();
        }
        RedrawRooms();
    }

    private async Task DetectGridAsync()
    {
        // The viewport, scale, map and zoom are snapshotted so the result can be checked against
        // them after the background run.
        var square = _tracker.Viewport;
        var period = _tracker.Scale;
        var mapType = SelectedMapType;
        var zoom = ZoomLevel;
        try
        {
            var phase = await Task.Run(() => MapGridDetector.Detect(square, period));
            // Accept the phase only while the map, the zoom and the period are still the ones it was taken for.
            if (_mapModeActive && mapType == SelectedMapType && zoom == ZoomLevel && phase is { } locked && Math.Abs(period - _tracker.Scale) < 0.01)
                _tracker.ApplyGridPhase(locked.X, locked.Y, 0.3);
        }
        catch (Exception ex)
        {
            // Failures are logged by exception type only and never reach the user; the finally
            // block re-enables detection.
            DebugLog.Log("Map grid detection failed: " + ex.GetType().Name);
        }
        finally { _detecting = false; }
    }

    private void UpdateMapPicker(bool show)
    {
        if (!show)
        {
            _mapPicker?.Collapse();
            _mapPicker?.Hide();
            return;
        }
        if (_mapPicker is null)
        {
            _mapPicker = new SecretMapPickerWindow();
            // The picker is created once; picking a region goes through SelectedSecretMap, so it
            // is persisted and the map type follows.
            _mapPicker.MapPicked += (_, map) => SelectedSecretMap = map;
        }
        _mapPicker.SetMaps(SecretRoomCatalog.Maps, SelectedSecretMap);
        if (!_mapPicker.IsVisible) _mapPicker.Show();
        // Measured first so the picker can be placed beside the map.
        _mapPicker.UpdateLayout();
        // An empty rectangle is passed while the tracker has no viewport yet.
        _mapPicker.PlaceBeside(_tracker.IsReady ? _tracker.Viewport : System.Windows.Rect.Empty, PhysicalScreen().Width);
    }

    private void RedrawRooms()
    {
        // Does nothing until the rooms window has been created.
        _roomsWindow?.Render(_tracker, SelectedSecretMap, SecretRoomsStatus);
    }

    /// <summary>After a wheel step: returning to zoom 0 starts a new grid identification.</summary>
    private void FollowWheel(int previousZoom, int cursorX, int cursorY)
    {
        // Only a real zoom change on an open map with the feature enabled matters; the overlay
        // update then hides the rooms at any zoom other than 0.
        if (!SecretRoomsEnabled || !_mapModeActive || previousZoom == ZoomLevel) return;
        // Returning to zoom 0 clears the tracked type so the map square is identified afresh.
        if (ZoomLevel == 0) _trackedMapType = null;
        UpdateSecretRoomsOverlay();
    }

    /// <summary>
    /// Shows nothing without a region, a calibrate hint while zoom 0 is uncalibrated, and the room
    /// count otherwise.
    /// </summary>
    private void UpdateSecretRoomsStatus()
    {
        var map = SelectedSecretMap;
        if (map is null)
        {
            SecretRoomsStatus = string.Empty;
            return;
        }
        if (PixelsPerKm(0) is null)
        {
            SecretRoomsStatus = T(map.Name + ": calibrate zoom 0 (F5) to place the rooms", map.Name + ": откалибруйте зум 0 (F5), чтобы расставить комнаты");
            return;
        }
        SecretRoomsStatus = T($"{map.Name} · {map.Rooms.Count} rooms · ` hides", $"{map.Name} · комнат: {map.Rooms.Count} · Ё — скрыть");
    }

    /// <summary>Zoom 0 frames the whole map square, so its first corner marks where that square starts.</summary>
    private void RememberGridCorner()
    {
        // Only a zoom 0 calibration with a non-zero corner A is stored as that map type's grid
        // corner.
        if (ZoomLevel != 0 || _settingsService is null || (PointAX == 0 && PointAY == 0)) return;
        _settingsService.Current.MapGridCorners[SelectedMapType] = [PointAX, PointAY];
        _ = _settingsService.SaveAsync();
        // Clearing the tracked type makes the next EnsureTracker use the stored corner.
        _trackedMapType = null; // re-anchor against the same square next time
    }

    /// <summary>The map type's leading size, e.g. "8x8" → 8.</summary>
    private static int SizeKm(string mapType)
        => int.TryParse(mapType.Split('x')[0], out var size) ? size : 8;

    /// <summary>
    /// Logical primary screen size times the main window's DPI transform, or 1 when no presentation
    /// source exists; for example, 1536×864 logical at 1.25 becomes 1920×1080.
    /// </summary>
    private static (int Width, int Height) PhysicalScreen()
    {
        var dpi = PresentationSource.FromVisual(Application.Current.MainWindow);
        var scaleX = dpi?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        var scaleY = dpi?.CompositionTarget?.TransformToDevice.M22 ?? 1;
        return ((int)Math.Round(SystemParameters.PrimaryScreenWidth * scaleX), (int)Math.Round(SystemParameters.PrimaryScreenHeight * scaleY));
    }
}
