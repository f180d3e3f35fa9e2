using System.Net.Http;
using System.Windows;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;
using PubgRecoilController.Views;

namespace PubgRecoilController;

/// <summary>
/// Composition root: builds the services and view models, restores the licence session and shows
/// the main window, or the server-status window while the API cannot be reached.
/// </summary>
public partial class App : Application
{
    public static string Version { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private LicenseManager _license = null!;
    private LicenseViewModel _licenseView = null!;
    private MainWindow? _main;
    private ServerStatusWindow? _status;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = new ClientSettingsService();
        var localization = LocalizationService.Instance;
        var appearance = new AppearanceService(settings, localization);
        appearance.Initialize();
        var storage = new SecureStorage();
        var identity = new DeviceIdentityService(storage);
        var http = new HttpClient(new DeviceProofHandler(identity) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = ApiEndpointPolicy.ResolveBaseAddress(),
            Timeout = TimeSpan.FromSeconds(20)
        };
        var api = new ApiClient(http);
        _license = new LicenseManager(api, storage, identity, settings, Version);
        var licenseView = _licenseView = new LicenseViewModel(_license, identity, settings);

        var pages = new Dictionary<string, object>
        {
            ["license"] = licenseView
        };
        _main = new MainWindow(appearance, _license, pages);
        localization.LanguageChanged += (_, _) =>
        {
            licenseView.RefreshLocalization();
            _status?.ViewModel.RefreshLocalization();
        };
        _license.SessionChanged += (_, _) => Dispatcher.InvokeAsync(() => licenseView.RefreshState(loadDevices: false));
        _license.ConnectionLost += (_, _) => Dispatcher.InvokeAsync(() => ShowServerStatus(isStartup: false));

        await licenseView.InitializeAsync();
        var connected = await _license.TryRestoreAsync();
        if (connected || _license.LastRestoreOutcome == Models.LicenseRestoreOutcome.TwoFactorRequired) ShowMain(null);
        else if (_license.LastRestoreOutcome == Models.LicenseRestoreOutcome.ServerUnavailable) ShowServerStatus(isStartup: true);
        else ShowMain("license");
    }

    private void ShowMain(string? page)
    {
        CloseServerStatus();
        // A full refresh: the session may have come back through the server-status window, whose
        // SessionChanged refresh does not load the devices.
        _licenseView.RefreshState();
        if (page is not null) _main!.Navigate(page);
        MainWindow = _main;
        _main!.Show();
        _main.Activate();
    }

    /// <summary>
    /// At start-up, dismissing the window exits; later it only hides the notice.
    /// </summary>
    private void ShowServerStatus(bool isStartup)
    {
        if (_status is not null) return;
        var model = new ServerStatusViewModel(_license, isStartup);
        model.Connected += (_, _) => ShowMain(null);
        model.ActivationRequired += (_, _) => ShowMain("license");
        var window = _status = new ServerStatusWindow(model);
        window.Closed += (_, _) =>
        {
            model.Dispose();
            // Replaced by the main window: CloseServerStatus already let go of it.
            if (_status != window) return;
            _status = null;
            if (isStartup) Shutdown();
        };
        window.Show();
    }

    private void CloseServerStatus()
    {
        var window = _status;
        _status = null;
        window?.Close();
    }
}
