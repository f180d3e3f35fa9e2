/*
 * Builds the renewal dialog's texts from the licence and runs one checkout at a time.
 * CheckoutAsync asks the API for a renewal link and checks it with ApiEndpointPolicy before
 * OpenInBrowser starts it. A failure of one of the listed kinds becomes the Message text.
 */
using System.Diagnostics;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

/// <summary>
/// Renewal happens in the shop: the API hands out a checkout link for this licence, which opens in
/// the browser only when it points at one of the trusted shop hosts.
/// </summary>
public sealed partial class RenewalViewModel : ObservableObject
{
    private readonly IApiClient _api;

    [ObservableProperty] private string _message = string.Empty;
    /// <summary>
    /// While this is set, CanCheckout returns false and the command is re-queried, so a second
    /// click cannot start a parallel request.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckoutCommand))] private bool _isBusy;

    public RenewalViewModel(IApiClient api, LicenseManager license)
    {
        _api = api;
        Plan = license.Plan ?? "—";
        // Plan and expiry are copied once here, so the dialog does not follow later licence
        // changes.
        ExpiresAt = license.LicenseExpiresAt?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "—";
    }

    internal Action<string> OpenInBrowser { get; set; } = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public string Plan { get; }
    public string ExpiresAt { get; }
    public string Title => T("Renew access", "Продление доступа");
    public string CheckoutText => T("Go to checkout", "Перейти к оплате");

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync()
    {
        IsBusy = true;
        try
        {
            var link = await _api.CreateRenewalLinkAsync();
            // A malformed or relative link throws UriFormatException here, before anything opens.
            ApiEndpointPolicy.EnsureTrustedDownload(new Uri(link.Url, UriKind.Absolute));
            OpenInBrowser(link.Url);
            Message = T("The checkout page opened in your browser.", "Страница оплаты открыта в браузере.");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or System.ComponentModel.Win32Exception)
        {
            // A timeout gets its own text; every other caught error shows its own message.
            Message = ex is TaskCanceledException ? T("The server did not respond in time.", "Сервер не ответил вовремя.") : ex.Message;
        }
        finally
        {
            // Cleared in finally, so the button comes back after any outcome.
            IsBusy = false;
        }
    }

    private bool CanCheckout() => !IsBusy;

    private static string T(string english, string russian)
        => LocalizationService.Instance.IsEnglish ? english : russian;
}
