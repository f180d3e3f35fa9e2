using System.Globalization;

namespace PubgRecoilController.Services;

/// <summary>
/// The number only: the awards texts put "%" after it themselves.
/// </summary>
public static class AwardFormat
{
    public static string Percent(double value) =>
        value.ToString("0.#", CultureInfo.GetCultureInfo(LocalizationService.Instance.IsEnglish ? "en-GB" : "ru-RU"));
}
