/*
 * Runs a single free prize-case flow against the API client: it loads campaign state, pairs the
 * user through a Telegram link, opens the case, then claims the prize by submitting a review.
 * Every server response goes through Apply, which replaces the stored snapshot, rebuilds the prize
 * rows and raises change notifications for the computed flags the view binds to. Busy keeps
 * commands from overlapping. IsRolling covers the spin and stays set until CompleteSpin runs.
 * Dispose cancels pending requests and turns later calls into no-ops.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Services;
using PubgRecoilController.Utils;

namespace PubgRecoilController.ViewModels;

public sealed partial class WinterCaseViewModel : ObservableObject, IDisposable
{
    private readonly IApiClient api;
    /// <summary>
    /// Every API call shares this token. Dispose cancels it, so in-flight requests end with
    /// OperationCanceledException, which Failed ignores.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;
    /// <summary>
    /// Holds the latest server snapshot and is read by every computed flag below. It is null before
    /// the first Apply and after Dispose, so those flags read false or empty then.
    /// </summary>
    private Models.WinterCaseDto? _data;
    private Models.WinterCasePairingDto? _pairing;

    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _isRolling;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty] private int _rating;
    [ObservableProperty] private bool _publishReview;
    [ObservableProperty] private string _giftKey = string.Empty;

    public WinterCaseViewModel(IApiClient api)
    {
        this.api = api;
        Prizes = [];
        Ratings = [1, 2, 3, 4, 5];
    }

    public ObservableCollection<WinterCasePrizeRow> Prizes { get; }
    public IReadOnlyList<int> Ratings { get; }
    public event EventHandler<Models.WinterCaseReceiptDto>? PrizeReceived;

    public string Title => T("Zalvaren's winter gift", "Зимний подарок от Solvilor");
    public string Subtitle => T("One free entry. No purchase or balance debit.", "Одно бесплатное участие. Без покупок и списаний с баланса.");
    public string VerifyLabel => T("Verify with Telegram", "Подтвердить через Telegram");
    public string RefreshLabel => T("Refresh status", "Проверить состояние");
    public string BodyLabel => T("Honest review · 10–2000 characters", "Честный отзыв · 10–2000 символов");
    public string RatingLabel => T("Rating · any 1–5 rating has equal odds", "Оценка · любое значение 1–5 не влияет на шанс");
    public string ConsentLabel => T("Publish this review on the website with a campaign disclosure.", "Опубликовать этот отзыв на сайте с пометкой об участии в акции.");
    public string ClaimLabel => T("Publish review and receive prize", "Опубликовать отзыв и получить приз");
    public string OpenLabel => T("Open for free", "Открыть бесплатно");
    public string InviteLabel => T("Open your case now. Spin, see your prize, then leave a review to receive it.", "Открывайте кейс прямо сейчас. Сначала прокрутка и ваш приз, затем отзыв для получения.");
    public string RollingLabel => T("Opening your case…", "Кейс открывается…");
    public string OddsLabel => T("Prizes and published odds", "Призы и открытые шансы");
    public string CopyLabel => T("Copy access key", "Скопировать ключ доступа");
    public string ReviewHint => _data?.Identity?.Kind == "guest"
        ? T("Review the campaign experience. Do not describe using the app if you have not tried it.", "Оцените впечатление от акции. Не описывайте использование программы, если ещё её не пробовали.")
        : T("Your existing review stays; this entry is added with a new date.", "Прежний отзыв сохранится; новая запись будет добавлена с отдельной датой.");
    /// <summary>
    /// Verification is offered only while the case is enabled and the snapshot has neither an
    /// identity nor a result.
    /// </summary>
    public bool NeedsVerification => _data is { Campaign.CaseEnabled: true, Identity: null, Result: null };
    public bool CanSpin => !IsRolling && _data is { CanSpin: true, Result: null };
    /// <summary>
    /// The review form needs both server permission and an unclaimed result. ClaimAsync checks
    /// CanClaim but not ClaimedAt.
    /// </summary>
    public bool CanReview => !IsRolling && _data is { CanClaim: true, Result.ClaimedAt: null };
    public bool HasResult => !IsRolling && _data?.Result is not null;
    public bool ShowReel => IsRolling || _data?.Result is not null;
    public bool HasGiftKey => GiftKey.Length > 0;
    public string PairingCode => _pairing is null ? string.Empty : T("Compare the code in Telegram: ", "Сверьте код в Telegram: ") + _pairing.Code;
    public string PrizeLabel
    {
        get
        {
            var result = _data?.Result;
            return result is null ? string.Empty : Label(result.Kind, result.Amount);
        }
    }
    public Models.WinterCaseReceiptDto? Receipt => _data?.Result;
    public string ResultHint => _data?.Result?.ClaimedAt is null
        ? T("Your prize is reserved. Leave a review to receive it.", "Приз сохранён за вами. Оставьте отзыв, чтобы его получить.")
        : T("Already awarded. Reopening does not award another prize.", "Приз уже получен. Повторное открытие не выдаёт новый приз.");
    /// <summary>
    /// OnBusyChanged and OnIsRollingChanged raise this, but setting _disposed does not.
    /// </summary>
    public bool CanInteract => !Busy && !IsRolling && !_disposed;

    /// <summary>
    /// Ends the rolling state. It is public because SpinAsync leaves IsRolling set after raising
    /// PrizeReceived, so rolling lasts until this is called.
    /// </summary>
    public void CompleteSpin()
    {
        if (!_disposed)
        {
            IsRolling = false;
        }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Returns silently while another request or a spin is in progress, so repeated clicks
        // never start parallel requests.
        if (Busy || IsRolling || _disposed) return;
        Busy = true;
        try
        {
            Apply(await api.GetWinterCaseAsync(_stop.Token));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            Failed(ex);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        if (Busy || _disposed || !NeedsVerification) return;
        Busy = true;
        try
        {
            // The pairing is stored and shown before its link is checked, so the comparison code
            // appears even when the link is rejected.
            _pairing = await api.PairWinterCaseAsync(_stop.Token);
            if (_disposed) return;
            OnPropertyChanged(nameof(PairingCode));
            // The ApiException thrown here is caught by the filter below and reported through
            // Failed like a network error.
            if (!TryTelegramLink(_pairing.VerifyUrl, out var uri)) throw new ApiException("Unsafe verification link");
            // With shell execute the URI goes to the system's default https handler. A launch
            // failure surfaces as Win32Exception or InvalidOperationException, and both are
            // caught.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            Status = T("Confirm the matching code in Telegram, then refresh your status.", "Подтвердите совпадение кода в Telegram и нажмите «Проверить состояние».");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Failed(ex);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    public async Task SpinAsync()
    {
        if (Busy || _disposed || !CanSpin) return;
        Busy = true;
        IsRolling = true;
        try
        {
            var data = await api.OpenWinterCaseAsync(_stop.Token);
            Apply(data);
            // Only an unclaimed result raises PrizeReceived and keeps IsRolling on. An
            // already-claimed result, a response with no result, or a disposed instance ends
            // rolling at once.
            if (!_disposed && data.Result is { ClaimedAt: null } result)
            {
                PrizeReceived?.Invoke(this, result);
            }
            else
            {
                CompleteSpin();
            }
        }
        catch (Exception first) when (first is ApiException or HttpRequestException or OperationCanceledException)
        {
            Failed(first);
            // After a non-cancellation failure the state is fetched again, so CanSpin reflects
            // whether the server recorded the open. A second failure is swallowed because the
            // first one already set Status.
            if (!_disposed && first is not OperationCanceledException)
            {
                try { Apply(await api.GetWinterCaseAsync(_stop.Token)); }
                catch (Exception second) when (second is ApiException or HttpRequestException or OperationCanceledException) { }
            }
            CompleteSpin();
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    public async Task ClaimAsync()
    {
        // A review that fails EnglishReviewValidator makes this return without setting any status.
        if (Busy || _disposed || _data?.CanClaim != true || !EnglishReviewValidator.TryValidate(Body, out _)) return;
        Busy = true;
        try
        {
            Apply(await api.ClaimWinterCaseReviewAsync(Body, Rating, PublishReview, _stop.Token));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            Failed(ex);
            if (!_disposed)
            {
                // Body is never modified on this path, so the user's draft survives both the
                // failed claim and the refresh.
                try { Apply(await api.GetWinterCaseAsync(_stop.Token)); }
                catch (Exception refresh) when (refresh is ApiException or HttpRequestException or OperationCanceledException)
                {
                    // Preserve the original actionable state and verbatim draft.
                }
            }
        }
        finally { Busy = false; }
    }

    private void Apply(Models.WinterCaseDto data)
    {
        if (_disposed) return;
        _data = data;
        // The gift key is exposed only after a claim. A missing key or an unclaimed result leaves
        // it empty, which makes HasGiftKey false.
        GiftKey = data.Result?.ClaimedAt is not null ? data.Result.GiftKey ?? string.Empty : string.Empty;
        Prizes.Clear();
        foreach (var prize in data.Prizes)
            Prizes.Add(new WinterCasePrizeRow(Label(prize.Kind, prize.Amount), ((decimal)prize.Weight / 100).ToString("0.##", CultureInfo.CurrentCulture) + "%"));
        // The closed notice appears only when the case is disabled and no result exists. Any other
        // response clears an earlier error message.
        Status = !data.Campaign.CaseEnabled && data.Result is null ? T("The campaign is currently closed.", "Акция пока закрыта.") : string.Empty;
        NotifyState();
    }

    private void NotifyState()
    {
        // These properties are computed from _data and IsRolling, so they have no generated
        // notifications and must be raised by hand after each Apply and each rolling change.
        foreach (var name in new[] { nameof(NeedsVerification), nameof(CanSpin), nameof(CanReview), nameof(HasResult), nameof(ShowReel), nameof(PrizeLabel), nameof(ReviewHint), nameof(ResultHint), nameof(Receipt) })
            OnPropertyChanged(name);
    }

    private void Failed(Exception ex)
    {
        // Cancellation, from Dispose or otherwise, leaves Status untouched.
        if (_disposed || ex is OperationCanceledException) return;
        Status = T("Could not complete the request. Refresh your status before retrying. Your review is preserved.", "Не удалось выполнить запрос. Проверьте состояние перед повтором. Текст отзыва сохранён.");
    }

    public static bool TryTelegramLink(string? value, out Uri uri)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out uri!) &&
               uri.Scheme == "https" &&
               uri.Host.Equals("t.me", StringComparison.OrdinalIgnoreCase) &&
               uri.IsDefaultPort &&
               uri.UserInfo.Length == 0 &&
               uri.Query.StartsWith("?start=winter_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Money amounts get the ruble sign and any other kind counts days. N0 uses the current
    /// culture, so 1500 money reads "1,500 ₽" under en-US. English picks "day" or "days" by amount,
    /// while Russian always uses "дн.".
    /// </summary>
    private static string Label(string kind, int amount) => $"{amount:N0} {(kind == "money" ? "₽" : T(amount == 1 ? "day" : "days", "дн."))}";
    /// <summary>
    /// Reads the language setting on every call, so each text property reflects the language at the
    /// moment it is read.
    /// </summary>
    private static string T(string english, string russian) => LocalizationService.Instance.IsEnglish ? english : russian;

    public void Dispose()
    {
        // A repeated call does nothing. _disposed is set first, so Apply, Failed and CompleteSpin
        // ignore requests that complete late.
        if (_disposed) return;
        _disposed = true;
        // The token is cancelled before it is disposed, so pending calls see the cancellation
        // rather than a disposed source.
        _stop.Cancel();
        _stop.Dispose();
        _data = null;
        _pairing = null;
        // Clears the gift key and the review draft held in memory.
        GiftKey = Body = string.Empty;
        Prizes.Clear();
    }

    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanInteract));

    partial void OnIsRollingChanged(bool value)
    {
        NotifyState();
        OnPropertyChanged(nameof(CanInteract));
    }

    partial void OnGiftKeyChanged(string value) => OnPropertyChanged(nameof(HasGiftKey));
}

/// <summary>
/// One display row of the odds list. Chance is already formatted as a percentage string by Apply.
/// </summary>
public sealed record WinterCasePrizeRow(string Label, string Chance);
