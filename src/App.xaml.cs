using System.Net.Http;
using System.Windows;
using PubgRecoilController.Input;
using PubgRecoilController.Services;
using PubgRecoilController.Services.Network;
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
        var router = new ConnectionRouter(settings, storage);
        Uri apiBase;
        try
        {
            apiBase = ApiEndpointPolicy.ResolveBaseAddress();
        }
        catch (InvalidOperationException ex)
        {
            // A refused PUBGRC_API_URL: say why instead of dying inside async void with no window.
            MessageBox.Show(ex.Message, "PUBG URC", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }
        var http = new HttpClient(new DeviceProofHandler(identity) { InnerHandler = router.CreateHandler(apiBase) })
        {
            BaseAddress = apiBase,
            Timeout = TimeSpan.FromSeconds(20)
        };
        var api = new ApiClient(http);
        _license = new LicenseManager(api, storage, identity, settings, Version);
        var licenseView = _licenseView = new LicenseViewModel(_license, identity, settings);
        var account = new AccountViewModel(api, _license);
        var awards = new AwardsViewModel(api, new AwardImageCache(api), _license);
        var profile = new ProfileViewModel(account, licenseView, awards);
        account.RenewRequested += ShowRenewal;
        awards.RenewRequested += ShowRenewal;
        var winter = new WinterCaseViewModel(api);
        Exit += (_, _) => winter.Dispose();
        var alerts = new ClientAlertService();
        var review = new ReviewViewModel(api, _license, settings);
        var support = new SupportViewModel(api, _license, alerts, account, review);
        var networkView = new NetworkSettingsViewModel(settings, router);
        // Map: the input hooks run while the main window lives; their work leaves the hook callback at once.
        var mouse = new MouseCaptureService();
        var keys = new KeyboardHookService();
        UsageCounters.Attach(settings);
        var game = new GameWindowService();
        var map = new MapViewModel(api, _license, mouse, settings, game);
        _ = new MapDistanceToastService(map);
        // Like map clicks, the wheel zooms only while the game is in front, not over other windows.
        mouse.Wheel += (delta, x, y) => Dispatcher.InvokeAsync(() =>
        {
            if (map.IsMapModeActive && game.IsGameInFront()) map.HandleWheel(delta, x, y);
        });
        keys.KeyPressed += key => Dispatcher.InvokeAsync(() => map.OnHotkey(key));
        // At the ALT+RMB point's own priority, so a quick release cannot end the path before that point joins it.
        keys.AltReleased += () => Dispatcher.InvokeAsync(map.EndMeasurementPath, System.Windows.Threading.DispatcherPriority.Input);
        PrecisionLoupeWindow.Attach(map);
        var catalog = SecretRoomCatalog.LoadAsync(api);
        var equalizer = new EqualizerViewModel(settings, new EqualizerApoService());

        var pages = new Dictionary<string, object>
        {
            ["profile"] = profile,
            ["license"] = licenseView,
            ["winter"] = winter,
            ["support"] = support,
            ["network"] = networkView,
            ["map"] = map,
            ["equalizer"] = equalizer,
        };
        _main = new MainWindow(appearance, _license, pages);
        _main.SourceInitialized += (_, _) =>
        {
            mouse.Start();
            keys.Start();
        };
        // After the handler above: attaching creates the window handle, which raises SourceInitialized once.
        EqualizerHotkeys.Attach(_main, equalizer);
        Exit += (_, _) =>
        {
            mouse.Stop();
            keys.Stop();
        };
        _main.AttachSupport(alerts, review);
        // The review card waits while the program (F1) is on.
        review.IsEngineRunning = () => map.IsProgramActive;
        // The review check and the support poll (the unread badge's source) start when a licence
        // becomes active (the restore below or a later activation), whether or not the support page
        // is ever opened. A session refresh raises SessionChanged too, so they do not restart on those.
        var reviewStarted = false;
        _license.SessionChanged += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            if (_license.IsActive && !reviewStarted)
            {
                review.Start();
                _ = support.InitializeAsync();
            }
            // Started offline or in maintenance, the secret-room catalog is still empty when the session comes back.
            if (_license.IsActive && catalog.IsCompleted && SecretRoomCatalog.Maps.Count == 0) catalog = SecretRoomCatalog.LoadAsync(api);
            reviewStarted = _license.IsActive;
        });
        Exit += (_, _) => support.Dispose();
        localization.LanguageChanged += (_, _) =>
        {
            licenseView.RefreshLocalization();
            profile.RefreshLocalization();
            account.RefreshLocalization();
            // Award texts are built when the summary loads, so they load again in the new language.
            if (awards.HasData || awards.Error.Length > 0) awards.LoadCommand.Execute(null);
            support.RefreshLocalization();
            map.RefreshLocalization();
            equalizer.RefreshLocalization();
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

    private void ShowRenewal(object? sender, RenewalViewModel model) =>
        new RenewalWindow(model) { Owner = _main }.Show();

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
