using System.Globalization;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

/// <summary>
///     Asks the user for a review at a decent moment: the card waits
///     until the engine is off and no card is open, and a postponed
///     request holds for a few days.
///     The background checks are silent on failure: a lost connection
///     must never surface as an error over a game.
/// </summary>
public partial class ReviewViewModel : ObservableObject
{
    public static readonly TimeSpan RemindAfter = TimeSpan.FromDays(3);

    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(5);

    private readonly IApiClient _api;
    private readonly LicenseManager _license;
    private readonly ClientSettingsService _settings;

    public const int MinLength = 10;
    public const int MaxLength = 2000;

    private AppReviewStateDto? _state;
    private CancellationTokenSource? _loop;
    private bool _openedByHand;

    [ObservableProperty] private bool _isOpen;

    /// <summary>offer, form or done.</summary>
    [ObservableProperty] private string _stage = "offer";

    [ObservableProperty] private int _rating = 5;

    [ObservableProperty] private string _body = string.Empty;

    [ObservableProperty] private string _error = string.Empty;

    [ObservableProperty] private bool _isBusy;

    /// <summary>Whether the server offers the review at all right now.</summary>
    [ObservableProperty] private bool _canReview;

    [ObservableProperty] private string _offerText = string.Empty;
    [ObservableProperty] private string _doneText = string.Empty;

    /// <summary>Whether the "Leave a review" slot is shown.</summary>
    [ObservableProperty] private bool _showReviewButton;

    /// <summary>Its label, with the reward when there is one.</summary>
    [ObservableProperty] private string _reviewButtonText = string.Empty;

    public ReviewViewModel(IApiClient api, LicenseManager license, ClientSettingsService settings)
    {
        _api = api;
        _license = license;
        _settings = settings;
    }

    partial void OnRatingChanged(int value) => OnPropertyChanged(nameof(Stars));

    partial void OnBodyChanged(string value)
    {
        OnPropertyChanged(nameof(CounterText));
        // Editing the text clears a stale validation message.
        if (Error.Length > 0) Error = string.Empty;
    }

    partial void OnCanReviewChanged(bool value) => UpdateReviewButton();

    /// <summary>
    ///     Decides whether the slot exists at all and what it asks for.
    ///     Called whenever the state is loaded and when the language
    ///     changes, so it is never stale.
    /// </summary>
    private void UpdateReviewButton()
    {
        ShowReviewButton = CanReview;
        // A wallet reward wins over licence minutes; with neither, the label has no reward suffix.
        var reward = _state?.RewardMinor is > 0
            ? WalletPresentation.Balance((long)_state.RewardMinor)
            : RewardText(_state?.RewardMinutes ?? 0);
        var en = LocalizationService.Instance.IsEnglish;
        ReviewButtonText = reward.Length == 0
            ? en ? "Leave a review" : "Оставить отзыв"
            : en
                ? $"Leave a review · +{reward}"
                : $"Оставить отзыв · +{reward}";
    }

    /// <summary>
    ///     True while the player is actually using the program. Supplied by
    ///     the window, which is the only place that knows.
    /// </summary>
    public Func<bool>? IsEngineRunning { get; set; }

    public string CounterText => $"{Body.Trim().Length} / {MaxLength}";

    /// <summary>
    /// Star v is filled when v is at most Rating, so 3 fills the first three.
    /// </summary>
    public IReadOnlyList<ReviewStar> Stars => Enumerable.Range(1, 5)
        .Select(v => new ReviewStar(v, v <= Rating))
        .ToList();

    /// <summary>
    ///     Starts the background check. Safe to call repeatedly.
    /// </summary>
    public void Start()
    {
        // The reward line is built in code, so it does not retranslate
        // itself when the language switches.
        LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

        // Cancelling the previous token ends the earlier loop at its next delay, so repeated calls
        // leave one live loop.
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        _ = LoopAsync(_loop.Token);
    }

    /// <summary>
    ///     Rewrites the button line against the new language.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => UpdateReviewButton();

    private async Task LoopAsync(CancellationToken token)
    {
        try
        {
            // The first load fills the button slot early, before any card can appear; its failure
            // is ignored like any other.
            await LoadAsync();
            await Task.Delay(FirstCheck, token);
            while (!token.IsCancellationRequested)
            {
                await CheckAsync();

                // The server no longer offers a review: nothing to wait for.
                if (_state is { CanReview: false }) return;
                await Task.Delay(Recheck, token);
            }
        }
        catch (OperationCanceledException)
        {
            // A window close or a logout, nothing to do.
        }
    }

    private async Task CheckAsync()
    {
        // An open card or an inactive licence skips the round entirely, without loading state.
        if (IsOpen || !_license.IsActive) return;

        // The local hold is checked before any network call, so a postponed card costs no request
        // until the hold expires. The hold is a UTC time, written that way by LaterAsync.
        if (_settings.Current.ReviewRemindAfter is { } hold && hold > DateTimeOffset.UtcNow) return;

        // Never shown while the player is using the program.
        if (IsEngineRunning?.Invoke() == true) return;

        // A failed load skips this round quietly; the loop still tries again after Recheck.
        if (!await LoadAsync() || _state is not { CanReview: true } state) return;

        if (!ShouldOffer(state, _settings.Current.ReviewRemindAfter, DateTimeOffset.UtcNow)) return;

        // Marks the card as automatic, so Close treats dismissing it as a postponement.
        _openedByHand = false;
        Show("offer");
    }

    /// <summary>
    ///     The review is offered when the server allows it and no
    ///     postponement is still pending.
    /// </summary>
    public static bool ShouldOffer(AppReviewStateDto state, DateTimeOffset? remindAfter, DateTimeOffset now) =>
        state.CanReview && (remindAfter is null || remindAfter <= now);

    /// <summary>
    ///     Readable conversion spelled out, never a range of minutes:
    ///     "24 hours" or "12 дней".
    /// </summary>
    public static string RewardText(int minutes)
    {
        if (minutes <= 0) return string.Empty;
        // Rounded to whole hours; whole days from two days on.
        var hours = (int)Math.Round(minutes / 60.0);
        var en = LocalizationService.Instance.IsEnglish;
        // Days only from 48 hours on and only for exact multiples of 24: 2880 minutes read "2
        // days", 36 hours stay "36 hours", 24 hours stay "24 hours".
        if (hours >= 48 && hours % 24 == 0)
        {
            var days = hours / 24;
            return en ? $"{days} days" : $"{days} {RussianPlural(days, "день", "дня", "дней")}";
        }

        return en ? $"{hours} hours" : $"{hours} {RussianPlural(hours, "час", "часа", "часов")}";
    }

    private static string RussianPlural(int value, string one, string few, string many)
    {
        var mod100 = value % 100;
        var mod10 = value % 10;
        // 11 to 14 always take the "many" form, whatever the last digit: 11 and 114 give дней, 21
        // gives день, 22 gives дня, 25 gives дней.
        if (mod100 is >= 11 and <= 14) return many;
        return mod10 switch
        {
            1 => one,
            >= 2 and <= 4 => few,
            _ => many
        };
    }

    private async Task<bool> LoadAsync()
    {
        try
        {
            _state = await _api.GetReviewStateAsync();
            CanReview = _state.CanReview;
            UpdateReviewButton();
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private void Show(string stage)
    {
        var reward = RewardText(_state?.RewardMinutes ?? 0);
        var promo = _state?.Promo == true;
        var en = LocalizationService.Instance.IsEnglish;
        OfferText = reward.Length > 0
            ? en
                ? $"Tell other players how PUBG URC works for you — and we will add {reward} of free use to your {(promo ? "promo access" : "licence")}."
                : $"Расскажите другим игрокам, как вам PUBG URC, — и мы добавим к вашей {(promo ? "промо-лицензии" : "лицензии")} {reward} бесплатного использования."
            : en
                ? "Tell other players how PUBG URC works for you. It takes a minute, and it helps us a lot."
                : "Расскажите другим игрокам, как вам PUBG URC. Это займёт минуту и очень нам поможет.";
        // A wallet reward replaces the licence phrasing entirely, so the
        // text matches the button label.
        if (_state?.RewardMinor is > 0)
            OfferText = en
                ? $"Tell other players how PUBG URC works for you — and receive {WalletPresentation.Balance((long)_state.RewardMinor)} in your wallet once."
                : $"Расскажите другим игрокам, как вам PUBG URC, — и получите {WalletPresentation.Balance((long)_state.RewardMinor)} на кошелёк один раз.";
        Error = string.Empty;
        Stage = stage;
        IsOpen = true;
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (!_license.IsActive) return;
        // A card opened before the loop has loaded anything loads state first; a failed load
        // leaves the card closed.
        if (_state is null && !await LoadAsync()) return;
        if (_state is not { CanReview: true }) return;
        // A hand-opened card skips the offer stage, and Close then just closes it without
        // postponing.
        _openedByHand = true;
        Show("form");
    }

    [RelayCommand]
    private void BeginReview()
    {
        Error = string.Empty;
        Stage = "form";
    }

    [RelayCommand]
    private void SetRating(object? value)
    {
        // The command parameter may arrive as a string or a number; anything non-numeric is
        // ignored, and values outside 1 to 5 are clamped.
        if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var rating))
            Rating = Math.Clamp(rating, 1, 5);
    }

    [RelayCommand]
    private async Task LaterAsync()
    {
        // The card closes before any awaiting, so the UI never waits on disk or network.
        IsOpen = false;
        _settings.Current.ReviewRemindAfter = DateTimeOffset.UtcNow + RemindAfter;
        try
        {
            await _settings.SaveAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The hold only lives in this run, which is fine.
        }

        try
        {
            // The reply replaces the state and the reward label. Button visibility follows
            // CanReview, which only a load or a submission changes.
            _state = await _api.PostponeReviewAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // The local hold is enough on its own.
        }
        UpdateReviewButton();
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Whitespace at either end does not count, matching CounterText.
        var body = Body.Trim();
        if (body.Length < MinLength)
        {
            Error = LocalizationService.Instance.IsEnglish
                ? $"Write at least {MinLength} characters."
                : $"Напишите хотя бы {MinLength} символов.";
            return;
        }

        // Overlong text is cut to MaxLength rather than rejected.
        if (body.Length > MaxLength) body = body[..MaxLength];

        IsBusy = true;
        try
        {
            _state = await _api.SubmitReviewAsync(Rating, body);
            // Hides the review button at once through OnCanReviewChanged.
            CanReview = false;
            var reward = RewardText(_state.Review?.RewardMinutes ?? 0);
            var en = LocalizationService.Instance.IsEnglish;
            // With no expiry in the reply, the date is left blank in the text. The pattern is the
            // same in both languages.
            var until = _state.LicenseExpiresAt?.ToLocalTime()
                .ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            DoneText = reward.Length == 0
                ? en ? "Your review is published on the site." : "Отзыв опубликован на сайте."
                : en
                    ? $"{reward} were added to your licence. It is now valid until {until}."
                    : $"К лицензии добавлено: {reward}. Теперь она действует до {until}.";
            // A wallet reward replaces the licence wording, as it does in the offer.
            if (_state.Review?.RewardMinor is > 0)
                DoneText = en
                    ? $"Review published. {WalletPresentation.Balance(_state.Review.RewardMinor.Value)} credited to your wallet."
                    : $"Отзыв опубликован. На кошелёк зачислено {WalletPresentation.Balance(_state.Review.RewardMinor.Value)}.";
            Body = string.Empty;
            Stage = "done";
            // Not awaited, so the done stage shows without waiting for the session refresh.
            _ = _license.RefreshSessionAsync();
        }
        catch (ApiException ex)
        {
            // The review may already be published: refresh once, so the
            // card never stays open around an already-published review.
            if (await LoadAsync() && _state is { CanReview: false })
            {
                CanReview = false;
                DoneText = LocalizationService.Instance.IsEnglish
                    ? "Your review is published on the site."
                    : "Ваш отзыв уже опубликован на сайте.";
                Body = string.Empty;
                Stage = "done";
                _ = _license.RefreshSessionAsync();
                return;
            }

            // The server's own message is shown as it is.
            Error = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Error = LocalizationService.Instance.IsEnglish
                ? "The server could not be reached. Try again in a moment."
                : "Не удалось связаться с сервером. Попробуйте ещё раз через минуту.";
        }
        finally
        {
            // Also runs on the early return from the already-published branch.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Closing the offer without answering postpones it, exactly like
        // "Maybe later". A finished review or a card opened by hand just
        // closes.
        if (Stage != "done" && CanReview && !_openedByHand)
        {
            // LaterAsync closes the card itself.
            _ = LaterAsync();
            return;
        }

        IsOpen = false;
    }
}
