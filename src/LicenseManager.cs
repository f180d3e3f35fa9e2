using System.Net;
using System.Net.Http;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController;

/// <summary>
/// Holds the licence session the server granted. Only a server answer makes the licence active;
/// the key is remembered in SecureStorage unless the PC is a club computer.
/// </summary>
public sealed class LicenseManager
{
    private const string KeyStorage = "license-key";
    private readonly IApiClient _api;
    private readonly SecureStorage _storage;
    private readonly DeviceIdentityService _identity;
    private readonly ClientSettingsService _settings;
    private readonly string _clientVersion;
    private LicenseSessionDto? _session;
    private IReadOnlyList<DeviceInfo> _devices = [];

    public LicenseManager(IApiClient api, SecureStorage storage, DeviceIdentityService identity, ClientSettingsService settings, string clientVersion)
    {
        _api = api;
        _storage = storage;
        _identity = identity;
        _settings = settings;
        _clientVersion = clientVersion;
        CreateProof = (purpose, credential, token) => identity.CreateProofAsync(purpose, credential, _clientVersion, _settings.Current.UpdateChannel, token);
    }

    /// <summary>
    /// The CNG-signed device proof; CNG exists only on Windows.
    /// </summary>
    internal Func<string, string, CancellationToken, Task<DeviceProof?>> CreateProof { get; set; }

    /// <summary>
    /// Raised after a session was granted, refreshed or dropped.
    /// </summary>
    public event EventHandler? SessionChanged;
    /// <summary>
    /// Raised when a background refresh finds the server unreachable or in maintenance.
    /// </summary>
    public event EventHandler? ConnectionLost;

    public bool IsActive => _session?.Active == true;
    public string? LicenseKey { get; private set; }
    public string? LastError { get; private set; }
    public LicenseRestoreOutcome LastRestoreOutcome { get; private set; }
    public ServerConnectionState ConnectionState { get; private set; }
    public MaintenanceNotice? Maintenance { get; private set; }
    public bool IsSecureConnectionFailure { get; private set; }
    public bool CanUseRuntime => IsActive && _session!.CanUseRuntime;
    public Wallet? Wallet => _session?.Wallet;
    public string? Plan => _session?.Plan;
    public int DaysRemaining => _session?.DaysRemaining ?? 0;
    public DateTimeOffset? LicenseExpiresAt => _session?.LicenseExpiresAt;
    public DateTimeOffset? RuntimeExpiresAt => _session?.RuntimeExpiresAt;
    public DateTimeOffset SessionExpiresAt => _session?.SessionExpiresAt ?? DateTimeOffset.MinValue;
    public Release? LatestRelease => _session?.LatestRelease;
    public string? CabinetState => _session?.CabinetState;

    public async Task<bool> TryRestoreAsync()
    {
        try
        {
            await _api.CheckStatusAsync();
            NoteOnline();
            var key = LicenseKey ?? (_settings.Current.ClubMode ? null : await _storage.LoadAsync<string>(KeyStorage, CancellationToken.None));
            if (string.IsNullOrWhiteSpace(key))
            {
                LastRestoreOutcome = LicenseRestoreOutcome.NoLicense;
                return false;
            }

            LicenseKey = key;
            await AcceptAsync(key, await _api.RestoreSessionAsync(await RequestAsync("restore", key)));
            LastRestoreOutcome = LicenseRestoreOutcome.Connected;
            return true;
        }
        catch (ApiException ex) when (ex.ErrorCode == "two_factor_required")
        {
            LastError = ex.Message;
            LastRestoreOutcome = LicenseRestoreOutcome.TwoFactorRequired;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            LastError = ErrorText(ex);
            LastRestoreOutcome = NoteFailure(ex) ? LicenseRestoreOutcome.ServerUnavailable : LicenseRestoreOutcome.ActivationNeeded;
        }

        return false;
    }

    public async Task<bool> ActivateAsync(string licenseKey)
    {
        var key = licenseKey.Trim();
        try
        {
            await AcceptAsync(key, await _api.ActivateLicenseAsync(await RequestAsync("activate", key)));
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            LastError = ErrorText(ex);
            NoteFailure(ex);
            return false;
        }
    }

    public async Task<PromoClaim?> ActivatePromoAsync(string promoCode)
    {
        try
        {
            var claim = await _api.ActivatePromoAsync(await RequestAsync("promo", promoCode.Trim()));
            await AcceptAsync(claim.LicenseKey, claim.Session);
            return claim;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            LastError = ErrorText(ex);
            NoteFailure(ex);
            return null;
        }
    }

    /// <summary>
    /// Fire-and-forget from its callers, so every expected failure is absorbed here. A refused
    /// session ends locally; an unreachable server is reported through ConnectionLost.
    /// </summary>
    public async Task RefreshSessionAsync()
    {
        if (_session is null) return;
        try
        {
            Apply(await _api.RefreshSessionAsync());
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            LastError = ErrorText(ex);
            if (NoteFailure(ex))
            {
                ConnectionLost?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (ex is ApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }) Apply(null);
        }
    }

    public async Task EndSessionAsync(CancellationToken cancellationToken)
    {
        if (_api.SessionToken is null) return;
        try
        {
            await _api.EndSessionAsync(cancellationToken);
        }
        // Signing out must work offline: the local wipe follows whatever the server said.
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            LastError = ErrorText(ex);
        }
    }

    public void SignOut()
    {
        ForgetSavedKey();
        LicenseKey = null;
        LastError = null;
        _devices = [];
        _identity.Forget();
        Apply(null);
    }

    public void ForgetSavedKey() => _storage.Remove(KeyStorage);

    public Task<CabinetLink> CreateCabinetLinkAsync() => _api.CreateCabinetLinkAsync();

    public Task<TelegramCode> CreateTelegramCodeAsync() => _api.CreateTelegramCodeAsync();

    public Task<TelegramStatus> GetTelegramStatusAsync() => _api.GetTelegramStatusAsync();

    public async Task<IEnumerable<DeviceInfo>> GetDevicesAsync() => _devices = await _api.GetDevicesAsync();

    public async Task DetachDeviceAsync(string deviceId)
    {
        await _api.DetachDeviceAsync(deviceId);
        // Detaching this PC ends its session on the server too.
        if (_devices.Any(device => device.Id == deviceId && device.IsCurrent)) Apply(null);
    }

    private async Task<LicenseActivationRequest> RequestAsync(string purpose, string key) =>
        new(key, await _identity.GetAsync(), _clientVersion, _settings.Current.UpdateChannel, await CreateProof(purpose, key, CancellationToken.None));

    private async Task AcceptAsync(string key, LicenseSessionDto session)
    {
        LicenseKey = key;
        LastError = null;
        NoteOnline();
        if (!_settings.Current.ClubMode) await _storage.SaveAsync(KeyStorage, key, CancellationToken.None);
        Apply(session);
    }

    private void Apply(LicenseSessionDto? session)
    {
        _session = session;
        _api.SessionToken = session?.SessionToken;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NoteOnline()
    {
        ConnectionState = ServerConnectionState.Online;
        Maintenance = null;
        IsSecureConnectionFailure = false;
    }

    /// <summary>
    /// Returns true when the failure means the server could not be reached or is in maintenance.
    /// </summary>
    private bool NoteFailure(Exception ex)
    {
        var maintenance = (ex as ApiException)?.Maintenance;
        if (maintenance is null && ex is ApiException { IsServerUnavailable: false }) return false;
        ConnectionState = maintenance is null ? ServerConnectionState.Unavailable : ServerConnectionState.Maintenance;
        Maintenance = maintenance;
        IsSecureConnectionFailure = (ex as HttpRequestException ?? ex.InnerException as HttpRequestException)?.HttpRequestError == HttpRequestError.SecureConnectionError;
        return true;
    }

    private static string ErrorText(Exception ex) => ex is TaskCanceledException
        ? T("The server did not respond in time.", "Сервер не ответил вовремя.")
        : ex.Message;

    private static string T(string english, string russian)
        => LocalizationService.Instance.IsEnglish ? english : russian;
}
