using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Services;
using PubgRecoilController.Services.Network;

namespace PubgRecoilController.ViewModels;

public sealed record NetworkModeOption(ConnectionMode Mode, string Title, string Hint);

public sealed record RouteResultItem(string Title, string Detail, bool Ok);

public sealed partial class NetworkSettingsViewModel : ObservableObject
{
    private readonly ClientSettingsService _settings;
    private readonly ConnectionRouter _router;

    [ObservableProperty] private NetworkModeOption _selectedMode;
    [ObservableProperty] private string _proxyScheme = "SOCKS5";
    [ObservableProperty] private string _proxyHost = string.Empty;
    [ObservableProperty] private string _proxyPort = "1080";
    [ObservableProperty] private string _proxyUser = string.Empty;
    [ObservableProperty] private bool _hasSavedPassword;
    [ObservableProperty] private bool _isCustomProxy;
    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string _currentRoute = string.Empty;
    [ObservableProperty] private bool _tunnelDetected;

    public IReadOnlyList<string> ProxySchemes { get; } = new[] { "SOCKS5", "HTTP" };

    public ObservableCollection<RouteResultItem> Results { get; } = new();

    /// <summary>
    /// Not observable and never loaded from storage, so an empty value here means "keep the saved
    /// password", not "no password".
    /// </summary>
    public string ProxyPassword { get; set; } = string.Empty;

    public NetworkSettingsViewModel(ClientSettingsService settings, ConnectionRouter router)
    {
        _settings = settings;
        _router = router;
        Modes = new[]
        {
            new NetworkModeOption(ConnectionMode.Auto, T("Network.Mode.Auto"), T("Network.Mode.AutoHint")),
            new NetworkModeOption(ConnectionMode.Direct, T("Network.Mode.Direct"), T("Network.Mode.DirectHint")),
            new NetworkModeOption(ConnectionMode.BypassVpn, T("Network.Mode.Bypass"), T("Network.Mode.BypassHint")),
            new NetworkModeOption(ConnectionMode.SystemProxy, T("Network.Mode.System"), T("Network.Mode.SystemHint")),
            new NetworkModeOption(ConnectionMode.CustomProxy, T("Network.Mode.Proxy"), T("Network.Mode.ProxyHint")),
        };
    }

    public IReadOnlyList<NetworkModeOption> Modes { get; }

    public async Task LoadAsync()
    {
        var settings = _settings.Current;

        var mode = ConnectionRouter.Parse(settings.NetworkMode);
        // First throws unless every mode Parse can return has an entry in Modes.
        SelectedMode = Modes.First(option => option.Mode == mode);
        // Any stored scheme other than "http" in any casing, including null, is shown as SOCKS5.
        ProxyScheme = settings.ProxyScheme?.Equals("http", StringComparison.OrdinalIgnoreCase) == true
            ? "HTTP"
            : "SOCKS5";
        ProxyHost = settings.ProxyHost ?? string.Empty;
        ProxyPort = settings.ProxyPort.ToString();
        ProxyUser = settings.ProxyUser ?? string.Empty;
        HasSavedPassword = await _router.HasProxyPasswordAsync();
        TunnelDetected = ConnectionRouter.TunnelPresent();

        UpdateCurrentRoute();
    }

    partial void OnSelectedModeChanged(NetworkModeOption value)
    {
        IsCustomProxy = value?.Mode == ConnectionMode.CustomProxy;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (await ApplyAsync())
        {
            ShowStatus(T("Network.Saved"), false);
        }
    }

    [RelayCommand]
    private async Task CheckAsync()
    {
        // Checking validates and persists the current inputs first; an invalid proxy stops here,
        // before old results are cleared.
        if (!await ApplyAsync())
        {
            return;
        }

        IsChecking = true;
        Results.Clear();
        Summary = string.Empty;
        ShowStatus(T("Network.Checking"), false);

        try
        {
            var probes = await _router.ProbeAsync(ApiEndpointPolicy.ResolveBaseAddress());
            foreach (var probe in probes)
            {
                Results.Add(new RouteResultItem(
                    Describe(probe.Route),
                    probe.Ok ? T("Network.Result.Ok", probe.Milliseconds) : T("Network.Result.Fail", probe.Error ?? T("Network.Timeout")),
                    probe.Ok));
            }

            // Only successful probes compete. On equal times the earlier probe wins, since OrderBy
            // is stable. If none succeeded, the summary says no route works.
            var fastest = probes.Where(probe => probe.Ok).OrderBy(probe => probe.Milliseconds).FirstOrDefault();
            Summary = fastest is null
                ? T("Network.CheckSummaryNone")
                : T("Network.CheckSummaryOk", Describe(fastest.Route));
            Status = string.Empty;
            await SaveSettingsAsync();
        }
        finally
        {
            // Runs even when probing throws, so the busy flag is always cleared.
            IsChecking = false;
            UpdateCurrentRoute();
        }
    }

    // Validation + persistence, shared by SAVE and CHECK. Returns false and shows why on a bad value.
    private async Task<bool> ApplyAsync()
    {
        // With no selection, Auto is saved.
        var mode = SelectedMode?.Mode ?? ConnectionMode.Auto;
        var host = ProxyHost.Trim();
        var portText = ProxyPort.Trim();
        // Only ports 1 to 65535 count as valid. An out-of-range or non-numeric port is rejected
        // only in custom proxy mode; in other modes the stored port is simply left unchanged.
        var portOk = int.TryParse(portText, out var port) && port is >= 1 and <= 65535;

        if (mode == ConnectionMode.CustomProxy && (host.Length == 0 || !portOk))
        {
            ShowStatus(T("Network.ProxyInvalid"), true);
            return false;
        }

        var settings = _settings.Current;
        settings.NetworkMode = ConnectionRouter.Format(mode);
        // Stored lowercase, the form LoadAsync compares against.
        settings.ProxyScheme = ProxyScheme == "HTTP" ? "http" : "socks5";
        settings.ProxyHost = host;
        if (portOk)
        {
            settings.ProxyPort = port;
        }

        var user = ProxyUser.Trim();
        settings.ProxyUser = user;

        _router.Reset();
        // An empty user name clears any saved password. With a user name but an empty password
        // box, the saved password is kept, because LoadAsync never fills ProxyPassword.
        if (user.Length == 0)
        {
            await _router.SaveProxyPasswordAsync(null);
        }
        else if (ProxyPassword.Length > 0)
        {
            await _router.SaveProxyPasswordAsync(ProxyPassword);
        }

        // Read back from the router instead of assumed, so the flag matches what was actually
        // stored.
        HasSavedPassword = await _router.HasProxyPasswordAsync();
        await SaveSettingsAsync();
        return true;
    }

    /// <summary>
    /// Only I/O and access errors are swallowed; the settings then stay in memory only.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        try
        {
            await _settings.SaveAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Memory-only is acceptable.
        }
    }

    private void UpdateCurrentRoute()
    {
        var route = _router.LastRoute;
        CurrentRoute = route is null ? T("Network.CurrentNone") : T("Network.Current", Describe(route));
    }

    private void ShowStatus(string text, bool error)
    {
        Status = text;
        StatusIsError = error;
    }

    public static string Describe(ConnectionRoute route) => route.Kind switch
    {
        RouteKind.Adapter => T("Network.Route.Adapter", route.Label),
        RouteKind.SystemProxy => T("Network.Route.SystemProxy", route.Label),
        RouteKind.CustomProxy => T("Network.Route.CustomProxy", route.Label),
        _ => T("Network.Route.Direct"),
    };

    private static string T(string key, params object[] args) => LocalizationService.Instance.Text(key, args);
}
