using System.Windows.Threading;
using PubgRecoilController.Models;
using PubgRecoilController.ViewModels;
using PubgRecoilController.Views;

namespace PubgRecoilController.Services;

/// <summary>Shows the map's notifications and calibration hints as a short topmost toast over the game.</summary>
public sealed class MapDistanceToastService
{
    private MapToastWindow? _window;
    private DispatcherTimer? _hide;

    public MapDistanceToastService(MapViewModel map)
    {
        map.NotificationRequested += (_, e) => Show(e);
        map.CalibrationStepRequested += (_, step) => ShowHint(Hint(step));
    }

    /// <summary>The path's letters, e.g. "A–B–C".</summary>
    public static string PathText(int pointCount)
        => string.Join("–", Enumerable.Range(0, Math.Clamp(pointCount, 0, MapPathMeasurement.MaxPoints)).Select(MapPathMeasurement.Letter));

    private void Show(MapNotificationEventArgs e)
    {
        var place = T($"Map {e.MapType} · zoom {e.ZoomLevel}", $"Карта {e.MapType} · зум {e.ZoomLevel}");
        Window().Present(e.Title, e.Text, e.DistanceMeters is { } meters ? $"{meters:N0} m" : null,
            e.DistanceMeters is null ? place : $"{PathText(e.Points)} · {place}");
        Restart();
    }

    private void ShowHint(string hint)
    {
        Window().PresentHint(hint);
        Restart();
    }

    private static string Hint(CalibrationStep step) => step.Kind switch
    {
        CalibrationStepKind.Started or CalibrationStepKind.ScrollToZoom when !step.AtNextZoom
            => T($"{step.Completed}/{step.Total} zooms done · scroll the wheel to zoom {step.NextZoom}", $"Готово зумов: {step.Completed}/{step.Total} · прокрутите колесо до зума {step.NextZoom}"),
        CalibrationStepKind.Started or CalibrationStepKind.ScrollToZoom or CalibrationStepKind.CornerA
            => T($"ALT + RMB on corner A of {MapCalibrationData.GetSquareDisplayName(step.SquareMeters)}", $"ALT + ПКМ по углу A {MapCalibrationData.GetSquareDisplayName(step.SquareMeters)}"),
        CalibrationStepKind.CornerB => T("ALT + RMB on corner B on the same line", "ALT + ПКМ по углу B на той же линии"),
        CalibrationStepKind.ZoomDone => T($"Zoom saved · {step.Completed}/{step.Total}", $"Зум сохранён · {step.Completed}/{step.Total}"),
        CalibrationStepKind.NotSaved => T("Not saved · mark corner A again", "Не сохранено · снова отметьте угол A"),
        CalibrationStepKind.Finished => T($"Map {step.MapType}: all {step.Total} zooms calibrated", $"Карта {step.MapType}: откалиброваны все {step.Total} зумов"),
        _ => T($"Calibration stopped · {step.Completed}/{step.Total} zooms done", $"Калибровка остановлена · готово зумов: {step.Completed}/{step.Total}")
    };

    private MapToastWindow Window() => _window ??= new MapToastWindow();

    private void Restart()
    {
        if (_hide is null)
        {
            _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _hide.Tick += (_, _) =>
            {
                _hide.Stop();
                _window?.Hide();
            };
        }
        _hide.Stop();
        _hide.Start();
    }

    private static string T(string english, string russian) => LocalizationService.Instance.IsEnglish ? english : russian;
}
