using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using PubgRecoilController.Services;
using PubgRecoilController.Services.Network;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

/// <summary>
/// Answers every HTTP request on 127.0.0.1 with 200, whether asked directly or as an HTTP proxy.
/// </summary>
internal sealed class LocalHttp : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; Port reads the one assigned after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LocalHttp()
    {
        _listener.Start();
        // Serving runs unawaited for the object's lifetime. Once Dispose stops the listener, the
        // pending accept fails and the loop ends.
        _ = ServeAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static int ClosedPort()
    {
        using var server = new LocalHttp();
        return server.Port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // Reads lines up to the blank line that ends the headers and ignores any body. The
                // request line is never parsed, so a proxied request with an absolute URI gets the
                // same answer.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                // A zero Content-Length with Connection: close marks the response complete, and
                // the using then closes the socket.
                await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
            catch (IOException) { }
        }
    }

    public void Dispose() => _listener.Stop();
}

internal static class Net
{
    public static (ConnectionRouter Router, ClientSettingsService Settings) Router()
    {
        var folder = Directory.CreateTempSubdirectory("pubgrc-net").FullName;
        var storage = new SecureStorage(Path.Combine(folder, "secure")) { Protect = data => data, Unprotect = data => data };
        var settings = new ClientSettingsService(folder);
        return (new ConnectionRouter(settings, storage), settings);
    }

    public static void UseProxy(ClientSettings settings, string mode, int port)
    {
        settings.NetworkMode = mode;
        settings.ProxyScheme = "http";
        settings.ProxyHost = "127.0.0.1";
        settings.ProxyPort = port;
    }
}

public class ConnectionRouterTests
{
    [Fact]
    public void ParseReadsWhatFormatWritesAndAnythingElseIsAuto()
    {
        // Every enum value round-trips through Format and Parse; null and unrecognised text such
        // as "9" fall back to Auto.
        foreach (var mode in Enum.GetValues<ConnectionMode>()) Assert.Equal(mode, ConnectionRouter.Parse(ConnectionRouter.Format(mode)));
        Assert.Equal(ConnectionMode.Auto, ConnectionRouter.Parse(null));
        Assert.Equal(ConnectionMode.Auto, ConnectionRouter.Parse("9"));
    }

    [Fact]
    public async Task ProbeReportsTheRouteThatReachesTheApiAndTheOneThatFails()
    {
        using var api = new LocalHttp();
        var (router, settings) = Net.Router();
        // The mode is Direct, but a proxy is configured on a closed port; the probe still tries
        // the custom proxy route and reports it failed.
        Net.UseProxy(settings.Current, "Direct", LocalHttp.ClosedPort());

        var probes = await router.ProbeAsync(new Uri($"http://127.0.0.1:{api.Port}/api/"));

        Assert.True(probes.Single(p => p.Route.Kind == RouteKind.Direct).Ok);
        var proxy = probes.Single(p => p.Route.Kind == RouteKind.CustomProxy);
        Assert.False(proxy.Ok);
        Assert.NotNull(proxy.Error);
    }

    [Fact]
    public async Task RequestsFollowTheSavedRouteAndResetTakesANewOne()
    {
        using var proxy = new LocalHttp();
        var (router, settings) = Net.Router();
        // Nothing listens on the API's port, so only the proxy can answer.
        var apiBase = new Uri($"http://localhost:{LocalHttp.ClosedPort()}/api/");
        // In Auto mode, with a working proxy and no API listener, the first request can succeed
        // only through the proxy, and LastRoute records that route.
        Net.UseProxy(settings.Current, "Auto", proxy.Port);
        using var http = new HttpClient(router.CreateHandler(apiBase)) { BaseAddress = apiBase };

        (await http.GetAsync("status")).EnsureSuccessStatusCode();
        Assert.Equal(RouteKind.CustomProxy, router.LastRoute?.Kind);

        // After Reset the router chooses again under Direct, which cannot reach the closed API
        // port, so the same HttpClient now fails.
        settings.Current.NetworkMode = "Direct";
        router.Reset();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("status"));
    }

    [Fact]
    public async Task CustomProxyModeWithAnUnusableProxyNeverGoesDirect()
    {
        using var api = new LocalHttp();
        var (router, settings) = Net.Router();
        Net.UseProxy(settings.Current, "CustomProxy", 18080);
        // The host already contains a port, which makes the proxy unusable. The API itself is
        // reachable directly, so the failure shows that the router did not fall back to it.
        settings.Current.ProxyHost = "127.0.0.1:18080";
        var apiBase = new Uri($"http://127.0.0.1:{api.Port}/api/");
        using var http = new HttpClient(router.CreateHandler(apiBase)) { BaseAddress = apiBase };

        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("status"));
        Assert.False((await router.ProbeAsync(apiBase)).Single(p => p.Route.Kind == RouteKind.CustomProxy).Ok);
    }
}

[CollectionDefinition(nameof(NetworkSettingsTests), DisableParallelization = true)]
public class NetworkSettingsCollection;

// Alone: the check reads the API address from the environment and the texts from the shared language.
[Collection(nameof(NetworkSettingsTests))]
public sealed class NetworkSettingsTests : IDisposable
{
    private readonly ConnectionRouter _router;
    private readonly ClientSettingsService _settings;
    private readonly NetworkSettingsViewModel _model;

    public NetworkSettingsTests()
    {
        // Port 80 on loopback, the only plain-HTTP port the endpoint policy accepts; 127.0.0.2, not
        // localhost where the README starts the stand-in, so nothing listens there.
        Environment.SetEnvironmentVariable("PUBGRC_API_URL", "http://127.0.0.2/api/");
        (_router, _settings) = Net.Router();
        // A stored port that OtherModesSaveAndKeepTheStoredPort expects to survive when another
        // mode is saved.
        _settings.Current.ProxyPort = 3128;
        _model = new NetworkSettingsViewModel(_settings, _router);
    }

    /// <summary>
    /// Clears the variable after each test so it does not carry into other tests.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("PUBGRC_API_URL", null);

    private static string T(string key, params object[] args) => LocalizationService.Instance.Text(key, args);

    /// <summary>
    /// LoadAsync fills the form from settings before a mode is chosen from the same Modes list the
    /// UI offers.
    /// </summary>
    private async Task<NetworkSettingsViewModel> Loaded(ConnectionMode mode)
    {
        await _model.LoadAsync();
        _model.SelectedMode = _model.Modes.Single(option => option.Mode == mode);
        return _model;
    }

    [Fact]
    public async Task CustomProxyNeedsAHostAndAValidPort()
    {
        var model = await Loaded(ConnectionMode.CustomProxy);
        model.ProxyHost = "proxy.lan";
        // 70000 is above 65535, the largest TCP port, so saving reports an error.
        model.ProxyPort = "70000";
        await model.SaveCommand.ExecuteAsync(null);
        Assert.True(model.StatusIsError);

        // A blank host is rejected with ProxyInvalid, and since neither save succeeded, the mode
        // in settings is still unset.
        model.ProxyHost = " ";
        model.ProxyPort = "8080";
        await model.SaveCommand.ExecuteAsync(null);
        Assert.Equal(T("Network.ProxyInvalid"), model.Status);
        Assert.Null(_settings.Current.NetworkMode);
    }

    [Fact]
    public async Task OtherModesSaveAndKeepTheStoredPort()
    {
        var model = await Loaded(ConnectionMode.BypassVpn);
        // An unparseable port does not block saving a mode other than CustomProxy, and the stored
        // 3128 is kept rather than overwritten.
        model.ProxyPort = "none";
        await model.SaveCommand.ExecuteAsync(null);
        Assert.Equal("BypassVpn", _settings.Current.NetworkMode);
        Assert.Equal(3128, _settings.Current.ProxyPort);
        Assert.False(model.StatusIsError);
    }

    [Fact]
    public async Task EmptyPasswordKeepsTheSavedOneAndEmptyUserClearsIt()
    {
        // The password is stored through the router before loading, so the form knows one exists
        // without any being typed.
        await _router.SaveProxyPasswordAsync("secret");
        var model = await Loaded(ConnectionMode.Direct);
        model.ProxyUser = "bob";
        // Saving with a user and an empty password field keeps the stored password.
        await model.SaveCommand.ExecuteAsync(null);
        Assert.True(model.HasSavedPassword);

        model.ProxyUser = "";
        // Clearing the user deletes the stored password from the router's storage as well.
        await model.SaveCommand.ExecuteAsync(null);
        Assert.False(model.HasSavedPassword);
        Assert.False(await _router.HasProxyPasswordAsync());
    }

    [Fact]
    public async Task CheckListsEveryRouteAndNamesTheFastest()
    {
        using var proxy = new LocalHttp();
        var model = await Loaded(ConnectionMode.CustomProxy);
        // The scheme is typed in upper case, and the check still reaches the API through the
        // proxy.
        model.ProxyScheme = "HTTP";
        model.ProxyHost = "127.0.0.1";
        model.ProxyPort = proxy.Port.ToString();

        // Nothing was saved, so the check runs on the form's values: the proxy port comes from the
        // form, not the stored 3128.
        await model.CheckCommand.ExecuteAsync(null);

        // Direct fails because nothing listens at the API address set from PUBGRC_API_URL.
        Assert.Contains(model.Results, item => item.Title == T("Network.Route.Direct") && !item.Ok);
        var route = new ConnectionRoute(RouteKind.CustomProxy, $"127.0.0.1:{proxy.Port}");
        Assert.Contains(model.Results, item => item.Title == NetworkSettingsViewModel.Describe(route) && item.Ok);
        // With a single working route, the summary names that route as the fastest.
        Assert.Equal(T("Network.CheckSummaryOk", NetworkSettingsViewModel.Describe(route)), model.Summary);
        Assert.False(model.IsChecking);
    }

    [Fact]
    public async Task CheckSaysSoWhenNoRouteWorks()
    {
        var model = await Loaded(ConnectionMode.Direct);
        await model.CheckCommand.ExecuteAsync(null);
        Assert.NotEmpty(model.Results);
        // Every listed route fails, so the summary reports that none works.
        Assert.All(model.Results, item => Assert.False(item.Ok));
        Assert.Equal(T("Network.CheckSummaryNone"), model.Summary);
    }
}
