/*
 * Turns the licence session's plan, status, time left, expiry and wallet into display strings for
 * the profile page. RefreshAsync asks the licence manager for a fresh session and then rebuilds
 * every text through Show, while RefreshLocalization rebuilds them from the session already held.
 * TopUp hands a new RenewalViewModel to whoever listens on RenewRequested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

/// <summary>
/// The profile overview of the account: subscription and wallet, read from the licence session.
/// </summary>
public sealed partial class AccountViewModel : ObservableObject
{
    private readonly IApiClient _api;
    private readonly LicenseManager _license;

    [ObservableProperty] private string _plan = "—";
    [ObservableProperty] private string _status = "—";
    [ObservableProperty] private string _remainingTime = "—";
    [ObservableProperty] private string _expiresAt = "—";
    [ObservableProperty] private bool _hasWallet;
    [ObservableProperty] private string _walletBalance = "—";
    [ObservableProperty] private string _walletHint = string.Empty;

    public AccountViewModel(IApiClient api, LicenseManager license)
    {
        _api = api;
        _license = license;
    }

    /// <summary>
    /// Raised by TopUp with a renewal model built on the same API client and licence; with no
    /// subscriber, the command does nothing.
    /// </summary>
    public event EventHandler<RenewalViewModel>? RenewRequested;

    public async Task RefreshAsync()
    {
        // Awaited before Show, so the texts are built from the refreshed session.
        await _license.RefreshSessionAsync();
        Show();
    }

    [RelayCommand]
    private void TopUp() => RenewRequested?.Invoke(this, new RenewalViewModel(_api, _license));

    /// <summary>
    /// The texts are built here, so a language switch shows them again from the current session.
    /// </summary>
    public void RefreshLocalization() => Show();

    private void Show()
    {
        var active = _license.IsActive;
        // Plan, time left and expiry fall back to a dash while the licence is inactive; the two
        // wallet texts are built regardless, and only HasWallet follows the active state.
        Plan = active ? _license.Plan ?? "—" : "—";
        // The same wording as the licence page, hourly wallet included.
        Status = !active ? T("Inactive", "Не активирована")
            : !_license.CanUseRuntime ? T("Payment required", "Нужна оплата")
            : _license.Wallet?.Mode == "hourly" ? T("Hourly access", "Почасовой доступ") : T("Active", "Активна");
        RemainingTime = active ? LicenseViewModel.FormatRemainingTime(_license.RuntimeExpiresAt) : "—";
        ExpiresAt = active ? _license.LicenseExpiresAt?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "—" : "—";
        HasWallet = active && _license.Wallet is not null;
        WalletBalance = WalletPresentation.Balance(_license.Wallet);
        WalletHint = WalletPresentation.Hint(_license.Wallet);
    }

    private static string T(string english, string russian)
        => LocalizationService.Instance.IsEnglish ? english : russian;
}
