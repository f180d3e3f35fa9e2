using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _license;
    private readonly DeviceIdentityService _deviceIdentity;
    private readonly ClientSettingsService _settings;
    /// <summary>
    /// The default writes to the WPF clipboard. Only ExternalException and
    /// InvalidOperationException from the writer are turned into a message.
    /// </summary>
    internal Action<string> WriteLicenseKeyToClipboard { get; set; } = text => System.Windows.Clipboard.SetText(text);

    /// <summary>
    /// A saved key alone is not enough; the license must also be active.
    /// </summary>
    public bool HasLicenseKey => _license.IsActive && !string.IsNullOrWhiteSpace(_license.LicenseKey);
    public string LicenseKeyTitle => T("License key", "Ключ лицензии");
    public string LicenseKeyPrivacyHint => T("This is your personal key. Hide it before sharing screenshots or video.", "Это ваш личный ключ. Скрывайте его перед отправкой скриншотов или записью видео.");
    public string CopyLicenseKeyText => T("Copy key", "Скопировать ключ");
    public string LicenseKeyVisibilityText => IsLicenseKeyVisible ? T("Hide key", "Скрыть ключ") : T("Show key", "Показать ключ");
    // Shows only the first nine characters while hidden; the rest is masked.
    public string DisplayedLicenseKey => HasLicenseKey
        ? IsLicenseKeyVisible
            ? _license.LicenseKey!
            : (_license.LicenseKey!.Length > 9 ? _license.LicenseKey![..9] : string.Empty) + "••••••••"
        : string.Empty;

    /// <summary>
    /// Toggling also re-raises the displayed key and button text. A hidden 14-character key such as
    /// "ABCD-EFGH-IJKL" shows as "ABCD-EFGH" plus eight dots. A key of nine characters or fewer
    /// shows only the dots.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayedLicenseKey), nameof(LicenseKeyVisibilityText))]
    private bool _isLicenseKeyVisible;
    [ObservableProperty] private string _licenseKeyMessage = string.Empty;

    [RelayCommand(CanExecute = nameof(HasLicenseKey))]
    private void ToggleLicenseKeyVisibility() => IsLicenseKeyVisible = !IsLicenseKeyVisible;

    [RelayCommand]
    public void HideLicenseKey()
    {
        IsLicenseKeyVisible = false;
        LicenseKeyMessage = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(HasLicenseKey))]
    private void CopyLicenseKey()
    {
        // A command can still be invoked directly when CanExecute is false, so the check is
        // repeated.
        if (!HasLicenseKey) return;
        try
        {
            WriteLicenseKeyToClipboard(_license.LicenseKey!);
            LicenseKeyMessage = T("Key copied.", "Ключ скопирован.");
        }
        // Clipboard is a shared Windows resource; a failure must not surface as an
        // unhandled exception on the UI thread.
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException
                                  or InvalidOperationException)
        {
            LicenseKeyMessage = T("Could not copy the key. Try again.", "Не удалось скопировать ключ. Попробуйте ещё раз.");
        }
    }

    [ObservableProperty] private string _activationKey = "";
    [ObservableProperty] private string _promoCode = "";
    [ObservableProperty] private bool _isPromoMode;
    /// <summary>
    /// Initial texts use the language active at construction, and RefreshLocalization rebuilds
    /// them.
    /// </summary>
    [ObservableProperty] private string _status = T("Inactive", "Не активирована");
    [ObservableProperty] private string _message = T("Enter a license key to create a secure session.", "Введите ключ лицензии для создания защищённой сессии.");
    [ObservableProperty] private string _deviceId = T("Loading…", "Загрузка…");
    [ObservableProperty] private string _plan = "—";
    [ObservableProperty] private string _accessType = "—";
    [ObservableProperty] private string _remainingTime = "—";
    [ObservableProperty] private string _expiresAt = "—";
    [ObservableProperty] private string _sessionExpiresAt = "—";
    [ObservableProperty] private int _daysRemaining;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _hasWallet;
    [ObservableProperty] private string _walletBalance = "—";
    [ObservableProperty] private string _walletHint = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private ObservableCollection<DeviceInfo> _devices = [];
    // The device the user already agreed to detach; the second (confirmed) step
    // completes it. Held here so closing the dialog can cancel safely.
    [ObservableProperty] private DeviceInfo? _pendingDetachDevice;

    /// <summary>
    /// ActivateCommand's CanExecute reads ActivationKey, so every edit re-checks it.
    /// </summary>
    partial void OnActivationKeyChanged(string value) => ActivateCommand.NotifyCanExecuteChanged();

    partial void OnPromoCodeChanged(string value) => ActivatePromoCommand.NotifyCanExecuteChanged();

    public bool HasTelegramCode => TelegramCode.Length > 0;
    public bool HasTelegramAccounts => TelegramAccounts.Count > 0;
    [ObservableProperty] private string _updateChannel = "stable";
    public IReadOnlyList<string> UpdateChannels { get; } = ["stable", "test"];

    partial void OnUpdateChannelChanged(string value)
    {
        // Values outside UpdateChannels are ignored. The check ignores case, so "Stable" is stored
        // exactly as given. The save is not awaited.
        if (!UpdateChannels.Contains(value, StringComparer.OrdinalIgnoreCase)) return;
        _settings.Current.UpdateChannel = value;
        _ = _settings.SaveAsync();
    }

    public bool IsClubComputer
    {
        get => _settings.Current.ClubMode;
        set
        {
            // Returning early on an unchanged value avoids a redundant save and notification.
            // Turning club mode on forgets the saved key, and turning it off does not bring it
            // back.
            if (_settings.Current.ClubMode == value) return;
            _settings.Current.ClubMode = value;
            if (value)
            {
                _license.ForgetSavedKey();
            }
            _ = _settings.SaveAsync();
            OnPropertyChanged(nameof(IsClubComputer));
        }
    }
    [ObservableProperty] private string _releaseMessage = "";

    [ObservableProperty] private bool _isCabinetAvailable;
    [ObservableProperty] private bool _isOpeningCabinet;
    [ObservableProperty] private string _cabinetStatus = "—";
    [ObservableProperty] private string _cabinetHint = "";
    [ObservableProperty] private string _cabinetButtonText = "";
    [ObservableProperty] private string _cabinetMessage = "";

    // The server hands back one code, the user sends it to the bot, and a background
    // poll waits for the link.
    [ObservableProperty] private bool _isTelegramAvailable;
    [ObservableProperty] private bool _isRequestingTelegram;
    [ObservableProperty] private string _telegramCode = "";
    [ObservableProperty] private string _telegramHint = "";
    [ObservableProperty] private string _telegramStatus = "";
    [ObservableProperty] private string _telegramMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTelegramAccounts))]
    private ObservableCollection<TelegramLinkedChat> _telegramAccounts = [];

    partial void OnTelegramCodeChanged(string value) => OnPropertyChanged(nameof(HasTelegramCode));

    private string? _telegramDeepLink;
    private CancellationTokenSource? _telegramWatch;
    private bool _telegramLoaded;
    // The key the visibility state belongs to; a different key hides it again.
    private string? _keyIdentity;

    public LicenseViewModel(LicenseManager license, DeviceIdentityService deviceIdentity,
        ClientSettingsService settings)
    {
        _license = license;
        _deviceIdentity = deviceIdentity;
        _settings = settings;
    }

    public async Task InitializeAsync()
    {
        DeviceId = await _deviceIdentity.GetAsync();
        // Assigning the loaded channel runs OnUpdateChannelChanged, which saves the settings again
        // whenever the value differs from the current one.
        UpdateChannel = _settings.Current.UpdateChannel;
        RefreshState();
    }

    // Called on language switch: texts are rebuilt without reloading the device list.
    public void RefreshLocalization()
    {
        RefreshState(loadDevices: false);
        // While inactive, a switch resets Message to the prompt, discarding any earlier error
        // text.
        if (!IsActive)
            Message = T("Enter a license key to create a secure session.", "Введите ключ лицензии для создания защищённой сессии.");
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        // Commands are notified right after IsLoading is set, so both activate buttons disable for
        // the duration of the request.
        IsLoading = true;
        NotifyActivationCommands();
        var ok = await _license.ActivateAsync(ActivationKey);
        Message = !ok
            ? _license.LastError ?? T("Activation failed.", "Активация не удалась.")
            : T("License verified by the server.", "Лицензия подтверждена сервером.");
        RefreshState();
        IsLoading = false;
        NotifyActivationCommands();
    }

    private bool CanActivate() => !IsLoading && !string.IsNullOrWhiteSpace(ActivationKey);

    [RelayCommand]
    private void SelectLicenseMode() => IsPromoMode = false;
    [RelayCommand]
    private void SelectPromoMode() => IsPromoMode = true;

    [RelayCommand(CanExecute = nameof(CanActivatePromo))]
    private async Task ActivatePromoAsync()
    {
        IsLoading = true;
        Message = T("Checking promo code and creating temporary access…", "Проверяем промокод и создаём временный доступ…");
        NotifyActivationCommands();
        try
        {
            var claim = await _license.ActivatePromoAsync(PromoCode);
            // A null claim means the activation failed. AlreadyClaimed marks a code this user
            // redeemed before, whose access is restored instead of extended.
            Message = claim is { AlreadyClaimed: false }
                ? (LocalizationService.Instance.IsEnglish
                    ? $"Promo activated for {claim.DurationHours} h, until {claim.LicenseExpiresAt.LocalDateTime:g}."
                    : $"Промокод активирован на {claim.DurationHours} ч. Доступен до {claim.LicenseExpiresAt.LocalDateTime:g}.")
                : claim != null
                ? (LocalizationService.Instance.IsEnglish
                    ? $"Promo access restored until {claim.LicenseExpiresAt.LocalDateTime:g}."
                    : $"Доступ по этому промокоду восстановлен. Активен до {claim.LicenseExpiresAt.LocalDateTime:g}.")
                : _license.LastError ?? T("Promo code was not activated. Check the code and try again.", "Промокод не активирован. Проверьте код и повторите попытку.");
            // The code is cleared on both success paths, both new and already claimed. On failure
            // it stays so the user can correct it.
            if (claim != null) PromoCode = string.Empty;
            RefreshState();
        }
        finally
        {
            IsLoading = false;
            NotifyActivationCommands();
        }
    }

    private bool CanActivatePromo() => !IsLoading && !string.IsNullOrWhiteSpace(PromoCode);

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(_license.LicenseKey))
        {
            Message = T("No saved key found.", "Сохранённый ключ отсутствует.");
            return;
        }
        IsLoading = true;
        // The refresh re-activates with the saved key and leaves ActivationKey untouched.
        var ok = await _license.ActivateAsync(_license.LicenseKey);
        Message = ok ? T("Session refreshed.", "Сессия обновлена.") : _license.LastError ?? T("Unable to refresh session.", "Не удалось обновить сессию.");
        RefreshState();
        IsLoading = false;
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // The server-side end of session gets at most three seconds. The local sign-out runs
        // afterwards.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await _license.EndSessionAsync(timeout.Token);
        _license.SignOut();
        ActivationKey = string.Empty;
        Message = T("Local license data deleted.", "Локальные данные лицензии удалены.");
        RefreshState();
    }

    public void RefreshState(bool loadDevices = true)
    {
        // The visibility state belongs to one key. If the key changes, or the license is no longer
        // active, the key is hidden again and any copy message is cleared. _keyIdentity is updated
        // only after the comparison.
        if (_keyIdentity != _license.LicenseKey || !_license.IsActive)
            HideLicenseKey();
        _keyIdentity = _license.LicenseKey;
        // These properties are computed and have no backing fields, so nothing raises them on its
        // own. The localized texts are included so a language switch reaches them too.
        foreach (var name in (string[])[nameof(HasLicenseKey), nameof(DisplayedLicenseKey), nameof(LicenseKeyVisibilityText), nameof(LicenseKeyTitle), nameof(CopyLicenseKeyText), nameof(LicenseKeyPrivacyHint)])
            OnPropertyChanged(name);
        // HasLicenseKey is not observable, so the toggle and copy buttons only re-check it here.
        ToggleLicenseKeyVisibilityCommand.NotifyCanExecuteChanged();
        CopyLicenseKeyCommand.NotifyCanExecuteChanged();
        IsActive = _license.IsActive;
        // An active license that cannot run shows "payment required" rather than inactive.
        Status = !IsActive ? T("Inactive", "Не активирована")
            : _license.CanUseRuntime
                // An hourly wallet plan says so instead of Active.
                ? _license.Wallet?.Mode == "hourly" ? T("Hourly access", "Почасовой доступ") : T("Active", "Активна")
                : T("Payment required", "Нужна оплата");
        // A wallet is shown only for an active license, even if one is still cached.
        HasWallet = IsActive && _license.Wallet != null;
        WalletBalance = WalletPresentation.Balance(_license.Wallet);
        WalletHint = WalletPresentation.Hint(_license.Wallet);
        Plan = _license.Plan ?? "—";
        // The access type is derived from the key prefix, compared ignoring case. It is not taken
        // from the plan.
        AccessType = !IsActive ? "—" :
            _license.LicenseKey?.StartsWith("PURC-PROMO-", StringComparison.OrdinalIgnoreCase) == true
                ? T("Promo code", "Промокод")
                : T("License", "Лицензия");
        DaysRemaining = _license.DaysRemaining;
        ExpiresAt = _license.LicenseExpiresAt?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "—";
        RemainingTime = FormatRemainingTime(_license.RuntimeExpiresAt);
        // The session time is shown only while it is still ahead of ServerClock; otherwise a dash
        // is shown.
        SessionExpiresAt = _license.SessionExpiresAt > ServerClock.UtcNow
            ? _license.SessionExpiresAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
            : "—";
        // This only fills an empty Message, so the result text from activation or refresh stays
        // visible.
        if (IsActive && string.IsNullOrWhiteSpace(Message)) Message = T("Secure session is active.", "Защищённая сессия активна.");
        NotifyActivationCommands();
        var release = _license.LatestRelease;
        ReleaseMessage = release is null
            ? ""
            : $"{release.Channel.ToUpperInvariant()} · {(LocalizationService.Instance.IsEnglish ? "version" : "версия")} {release.Version}{(release.Mandatory ? T(" · update required", " · требуется обновление") : "")}";
        UpdateCabinet();
        // The device id is re-read on every refresh without waiting for it.
        _ = LoadDeviceIdAsync();
        // A texts-only refresh keeps the current list, and an inactive license empties it.
        if (IsActive && loadDevices)
            _ = LoadDevicesAsync();
        else if (!IsActive)
            Devices = [];
        // A texts-only refresh does not reload the Telegram state once it has been loaded,
        // so a code the user is looking at is not replaced.
        if (IsActive && IsTelegramAvailable && (loadDevices || !_telegramLoaded))
        {
            // The flag is set before the load starts, so a texts-only refresh arriving meanwhile
            // does not start a second load.
            _telegramLoaded = true;
            _ = LoadTelegramAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenCabinet))]
    private async Task OpenCabinetAsync()
    {
        IsOpeningCabinet = true;
        OpenCabinetCommand.NotifyCanExecuteChanged();
        try
        {
            // A fresh single-use link per click: the link itself is never stored.
            var link = await _license.CreateCabinetLinkAsync();
            // UseShellExecute is needed for a URL to open in the default browser. Without it,
            // Process.Start treats the link as an executable path.
            Process.Start(new ProcessStartInfo(link.Url) { UseShellExecute = true });
            CabinetMessage = T("The cabinet opened in your browser. The link works once, for 10 minutes.", "Кабинет открыт в браузере. Ссылка одноразовая и действует 10 минут.");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or System.ComponentModel.Win32Exception)
        {
            CabinetMessage = ex is TaskCanceledException ? T("The server did not respond in time.", "Сервер не ответил вовремя.")
                : ex is System.ComponentModel.Win32Exception ? T("No browser is available to open the cabinet.", "Не удалось открыть браузер для кабинета.") : ex.Message;
        }
        finally
        {
            IsOpeningCabinet = false;
            // UpdateCabinet re-evaluates CanOpenCabinet now that IsOpeningCabinet is false again.
            UpdateCabinet();
        }
    }

    private bool CanOpenCabinet() => IsActive && IsCabinetAvailable && !IsOpeningCabinet;

    [RelayCommand(CanExecute = nameof(CanRequestTelegram))]
    private async Task RequestTelegramCodeAsync()
    {
        IsRequestingTelegram = true;
        RequestTelegramCodeCommand.NotifyCanExecuteChanged();
        try
        {
            var code = await _license.CreateTelegramCodeAsync();
            TelegramCode = code.Code;
            _telegramDeepLink = code.DeepLink;
            // Without a bot username from the server, the hint names the bot by a fixed fallback.
            var botName = string.IsNullOrWhiteSpace(code.BotUsername) ? "PUBG URC" : $"@{code.BotUsername}";
            TelegramHint = LocalizationService.Instance.IsEnglish
                ? $"Open {botName} in Telegram, press Start and send this code. It works once, until {code.ExpiresAt.ToLocalTime():HH:mm}."
                : $"Откройте {botName} в Telegram, нажмите «Запустить» и пришлите этот код. Он действует один раз, до {code.ExpiresAt.ToLocalTime():HH:mm}.";
            ShowLinkedChats(code.Linked);
            TelegramMessage = string.Empty;
            // The poll starts only after the code and hint are shown, and it stops at the code's
            // expiry.
            WatchForTelegramLink(code.ExpiresAt);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            TelegramMessage = ex is TaskCanceledException ? T("The server did not respond in time.", "Сервер не ответил вовремя.") : ex.Message;
            // 409 means the account is already linked: load the linked chats.
            if (ex is ApiException { StatusCode: HttpStatusCode.Conflict })
                await LoadTelegramAsync();
        }
        finally
        {
            IsRequestingTelegram = false;
            RequestTelegramCodeCommand.NotifyCanExecuteChanged();
            OpenTelegramCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// A new code cannot be requested once any chat is linked.
    /// </summary>
    private bool CanRequestTelegram() => IsActive && IsTelegramAvailable && !IsRequestingTelegram && !HasTelegramAccounts;

    private void ShowLinkedChats(IReadOnlyList<TelegramLinkedChat> linked)
    {
        TelegramAccounts = new ObservableCollection<TelegramLinkedChat>(linked);
        OnPropertyChanged(nameof(HasTelegramAccounts));
        TelegramStatus = linked.Count == 0 ? T("Not connected", "Не подключён")
            : LocalizationService.Instance.IsEnglish ? $"Connected: {linked.Count}" : $"Подключено: {linked.Count}";
        // Once a chat is linked, the code and deep link are dropped because they can no longer be
        // used.
        if (linked.Count > 0)
        {
            TelegramCode = string.Empty;
            _telegramDeepLink = null;
        }
        RequestTelegramCodeCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadTelegramAsync()
    {
        try
        {
            var status = await _license.GetTelegramStatusAsync();
            // This can only switch availability off. Only UpdateCabinet can switch it back on,
            // from the cabinet state.
            IsTelegramAvailable = IsTelegramAvailable && status.Available;
            ShowLinkedChats(status.Linked);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// This is async void, so callers never wait for it. The first status check happens five
    /// seconds after the code is shown. For example, a code valid for ten minutes is polled at most
    /// about 120 times.
    /// </summary>
    private async void WatchForTelegramLink(DateTimeOffset until)
    {
        // Starting a new watch cancels the previous loop at its Delay and disposes its source, so
        // only one poll ever runs.
        _telegramWatch?.Cancel();
        _telegramWatch?.Dispose();
        _telegramWatch = new CancellationTokenSource();
        var token = _telegramWatch.Token;
        try
        {
            // Quiet background poll until the code expires or a chat links.
            while (!token.IsCancellationRequested && ServerClock.UtcNow < until && !HasTelegramAccounts)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token);
                await LoadTelegramAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand(CanExecute = nameof(CanOpenTelegram))]
    private void OpenTelegram()
    {
        if (_telegramDeepLink is null) return;
        try
        {
            Process.Start(new ProcessStartInfo(_telegramDeepLink) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            TelegramMessage = T("No browser is available to open Telegram.", "Не удалось открыть браузер для Telegram.");
        }
    }

    private bool CanOpenTelegram() => _telegramDeepLink is not null;

    [RelayCommand]
    private void CopyTelegramCode()
    {
        if (!HasTelegramCode) return;
        try
        {
            // This bypasses WriteLicenseKeyToClipboard, and only COMException is caught.
            System.Windows.Clipboard.SetText(TelegramCode);
            TelegramMessage = T("Code copied.", "Код скопирован.");
        }
        // A failed copy must not surface as an unhandled clipboard exception in the UI.
        catch (System.Runtime.InteropServices.COMException)
        {
            TelegramMessage = T("Could not copy — type the code by hand.", "Не удалось скопировать — наберите код вручную.");
        }
    }

    private void UpdateCabinet()
    {
        var state = IsActive ? _license.CabinetState : null;
        // "preview" allows the cabinet but not Telegram. An inactive license yields a null state,
        // which enables neither.
        IsCabinetAvailable = state is "preview" or "not_configured" or "configured";
        IsTelegramAvailable = state is "not_configured" or "configured";
        // Nothing to link — do not leave a code showing either.
        if (!IsTelegramAvailable)
        {
            TelegramCode = string.Empty;
            _telegramDeepLink = null;
            // Cancelling stops the poll, and the next watch disposes the source. _telegramLoaded
            // is reset so the status is fetched again once Telegram becomes available.
            _telegramWatch?.Cancel();
            _telegramLoaded = false;
            if (TelegramAccounts.Count > 0) ShowLinkedChats([]);
        }
        // The dash is a placeholder only. Real status text from ShowLinkedChats is never
        // overwritten here.
        if (TelegramStatus.Length == 0) TelegramStatus = "—";
        RequestTelegramCodeCommand.NotifyCanExecuteChanged();
        (CabinetStatus, CabinetHint, CabinetButtonText) = state switch
        {
            "not_configured" => (T("Created · no password", "Создан · пароль не задан"), T("Open the cabinet from the app and choose a password: then you can sign in from any browser with your license key.", "Откройте кабинет из приложения и задайте пароль — тогда в него можно будет входить из любого браузера по ключу лицензии."), T("Open and set password", "Открыть и задать пароль")),
            "configured" => (T("Set up", "Настроен"), T("The app opens the cabinet without a password. In a browser, sign in with your license key and password.", "Приложение открывает кабинет без пароля. В браузере входите по ключу лицензии и паролю."), T("Open cabinet", "Открыть кабинет")),
            "preview" => (T("Preview", "Режим просмотра"), T("With promo access the cabinet opens as a preview; a paid license unlocks it.", "С промо-доступом кабинет открывается в режиме просмотра; работать в нём можно с платной лицензией."), T("Open cabinet", "Открыть кабинет")),
            _ => ("—", "", "")
        };
        OpenCabinetCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RequestDetach(DeviceInfo? device)
    {
        // Null and already-detached devices never open the confirmation.
        if (device is null || device.IsDetached) return;
        PendingDetachDevice = device;
    }

    [RelayCommand]
    private void CancelDetach() => PendingDetachDevice = null;

    [RelayCommand]
    private async Task ConfirmDetachAsync()
    {
        if (PendingDetachDevice is null) return;
        IsLoading = true;
        // The device is copied before the await because CancelDetach can clear PendingDetachDevice
        // while the request runs. On failure the pending device stays set, so the confirmation can
        // be retried.
        var device = PendingDetachDevice;
        try
        {
            await _license.DetachDeviceAsync(device.Id);
            PendingDetachDevice = null;
            Message = device.IsCurrent
                ? T("Current device detached. You can activate again immediately.", "Текущее устройство отвязано. Повторная активация доступна сразу.")
                : T("Device detached. You can activate again immediately.", "Устройство отвязано. Повторная активация доступна сразу.");
            // The full refresh reloads the device list, so the detached device drops out.
            RefreshState();
        }
        // A timeout or dropped connection is as real here as in every other request on
        // this screen; it must not escape the command.
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Message = ex is TaskCanceledException ? T("The server did not respond in time.", "Сервер не ответил вовремя.") : ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadDevicesAsync()
    {
        try
        {
            var devices = await _license.GetDevicesAsync();
            Devices = new ObservableCollection<DeviceInfo>(devices);
        }
        // A timeout or dropped connection must not escape into an unawaited task:
        // this runs after every license change, successful or not.
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // This writes into the shared Message, so it can replace an activation or detach
            // result.
            Message = ex is TaskCanceledException ? T("The device list did not load in time.", "Список устройств не загрузился вовремя.") : ex.Message;
        }
    }

    private async Task LoadDeviceIdAsync() => DeviceId = await _deviceIdentity.GetAsync();

    private void NotifyActivationCommands()
    {
        ActivateCommand.NotifyCanExecuteChanged();
        ActivatePromoCommand.NotifyCanExecuteChanged();
    }

    // Localizes the remaining access in the UI language.
    internal static string FormatRemainingTime(DateTimeOffset? expiresAt)
    {
        if (expiresAt is null) return "—";
        var remaining = expiresAt.Value - ServerClock.UtcNow;
        if (remaining <= TimeSpan.Zero) return T("Expired", "Истекло");
        // From two days up, time is shown in whole days rounded up, so 2.1 days shows "3 d".
        if (remaining.TotalDays >= 2) return $"{(int)Math.Ceiling(remaining.TotalDays)} {T("d", "дн.")}";
        // Between one hour and two days the display uses hours and minutes, so 36 hours shows "36
        // h 0 min".
        if (remaining.TotalHours >= 1) return $"{(int)remaining.TotalHours} {T("h", "ч.")} {remaining.Minutes} {T("min", "мин.")}";
        // Never rounds down to "0 min": minute granularity only from this point on.
        return $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} {T("min", "мин.")}";
    }

    // Picks the text for the current UI language.
    private static string T(string english, string russian)
        => LocalizationService.Instance.IsEnglish ? english : russian;
}
