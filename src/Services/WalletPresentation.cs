/*
 * Formats wallet amounts and access hints for display: Balance turns minor units into roubles in
 * the interface culture, and Hint picks a sentence from the wallet's mode.
 */
using System.Globalization;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

/// <summary>
/// Wallet amounts come from the server in minor units (kopecks).
/// </summary>
public static class WalletPresentation
{
    /// <summary>
    /// Dividing by 100m keeps exact decimals, and the pattern drops trailing zeros, so 150050 shows
    /// as "1,500.5 ₽" in an English culture and 500 as "5 ₽".
    /// </summary>
    public static string Balance(long minorUnits) =>
        (minorUnits / 100m).ToString("#,0.##", CultureInfo.GetCultureInfo(LocalizationService.Instance.CurrentLanguage)) + " ₽";

    public static string Balance(Wallet? wallet) => wallet is null ? "—" : Balance(wallet.BalanceMinor);

    /// <summary>
    /// Only an hourly wallet with a price set gets the per-hour sentence; any other wallet gets the
    /// general one.
    /// </summary>
    public static string Hint(Wallet? wallet) => wallet switch
    {
        null => string.Empty,
        { Mode: "hourly", HourlyPriceMinor: { } price } => LocalizationService.Instance.IsEnglish
            ? $"Hourly access: {Balance(price)} an hour is charged while the program runs."
            : $"Почасовой доступ: пока программа работает, списывается {Balance(price)} в час.",
        _ => LocalizationService.Instance.IsEnglish
            ? "The balance pays for renewals and hourly access."
            : "Баланс можно тратить на продление и почасовой доступ."
    };
}
