/*
 * Exercises LicenseManager against FakeApi over real storage and settings folders. It covers
 * activation with a saved key, restore after a restart (a second manager on the same folder), and
 * how restore classifies refusals, unreachable servers and maintenance. It also covers club mode's
 * refusal to keep keys and which session fields the manager exposes. Each test registers handlers
 * by member name before the call that needs them, and each restore test sets a CheckStatusAsync
 * handler first.
 */
using System.Net;
using System.Net.Http;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class LicenseManagerTests
{
    [Fact]
    public async Task RestoreConnectsWithTheSavedKey()
    {
        var api = new FakeApi();
        var (license, _, folder) = TestLicense.Create(api);
        api.On[nameof(IApiClient.ActivateLicenseAsync)] = _ => TestLicense.Session();
        // The spaces around the key are part of the input; the later assertions expect the trimmed
        // form to be saved and sent.
        Assert.True(await license.ActivateAsync(" ABCD-EFGH-IJKL "));
        // A new manager on the same folder keeps only what was written to storage, which models a
        // program restart.
        var restarted = TestLicense.Create(api, folder).License;
        api.On[nameof(IApiClient.CheckStatusAsync)] = _ => null;
        api.On[nameof(IApiClient.RestoreSessionAsync)] = _ => TestLicense.Session();
        Assert.False(restarted.IsActive);
        Assert.True(await restarted.TryRestoreAsync());
        Assert.Equal(LicenseRestoreOutcome.Connected, restarted.LastRestoreOutcome);
        Assert.True(restarted.IsActive);
        Assert.Equal("ABCD-EFGH-IJKL", restarted.LicenseKey);
        // The last recorded call takes a LicenseActivationRequest, and it carries the trimmed
        // saved key.
        Assert.Equal("ABCD-EFGH-IJKL", ((LicenseActivationRequest)api.Calls[^1].Args[0]!).Key);
    }

    private const string Status = nameof(IApiClient.CheckStatusAsync), Activate = nameof(IApiClient.ActivateLicenseAsync);

    [Fact]
    public async Task RefusedRestoreNeedsAnActivation()
    {
        var api = new FakeApi();
        var license = await TestLicense.ActiveAsync(api);
        api.On[Status] = _ => null;
        // A 403 from restore counts as a refusal, not an outage. The outcome asks for activation,
        // the server's message becomes LastError and the connection still counts as online.
        api.On[nameof(IApiClient.RestoreSessionAsync)] = _ => throw new ApiException("Licence revoked", HttpStatusCode.Forbidden);
        Assert.False(await license.TryRestoreAsync());
        Assert.Equal((LicenseRestoreOutcome.ActivationNeeded, "Licence revoked", ServerConnectionState.Online),
            (license.LastRestoreOutcome, license.LastError, license.ConnectionState));
    }

    [Fact]
    public async Task RestoreReportsAnUnreachableServerAndMaintenance()
    {
        var api = new FakeApi();
        var license = TestLicense.Create(api).License;
        // The SecureConnectionError inside the ApiException makes IsSecureConnectionFailure true
        // in this first half. The maintenance case below has no such inner error, so the flag is
        // false there.
        var tls = new HttpRequestException(HttpRequestError.SecureConnectionError, "handshake failed");
        api.On[Status] = _ => throw new ApiException("down", tls) { IsServerUnavailable = true };
        Assert.False(await license.TryRestoreAsync());
        Assert.Equal((LicenseRestoreOutcome.ServerUnavailable, ServerConnectionState.Unavailable, true),
            (license.LastRestoreOutcome, license.ConnectionState, license.IsSecureConnectionFailure));

        var notice = new MaintenanceNotice("Back at 20:00", null, 20);
        // Carrying a MaintenanceNotice turns the same unavailability into the Maintenance state,
        // and the manager exposes that exact instance.
        api.On[Status] = _ => throw new ApiException("Works", HttpStatusCode.ServiceUnavailable) { IsServerUnavailable = true, Maintenance = notice };
        Assert.False(await license.TryRestoreAsync());
        Assert.Equal((LicenseRestoreOutcome.ServerUnavailable, ServerConnectionState.Maintenance, false),
            (license.LastRestoreOutcome, license.ConnectionState, license.IsSecureConnectionFailure));
        Assert.Same(notice, license.Maintenance);
    }

    [Fact]
    public async Task ClubModeKeepsNoKey()
    {
        var api = new FakeApi();
        var (license, settings, folder) = TestLicense.Create(api);
        api.On[Activate] = _ => TestLicense.Session();
        api.On[Status] = _ => null;
        await license.ActivateAsync("ABCD-EFGH-IJKL");
        // Club mode is switched on after the first key was already saved, so ForgetSavedKey must
        // remove that one.
        settings.Current.ClubMode = true;
        license.ForgetSavedKey();
        await license.ActivateAsync("WXYZ-1234-5678");
        // A restart outside club mode finds no licence: neither key was kept.
        var restarted = TestLicense.Create(api, folder).License;
        Assert.False(await restarted.TryRestoreAsync());
        Assert.Equal(LicenseRestoreOutcome.NoLicense, restarted.LastRestoreOutcome);
    }

    [Fact]
    public async Task StateComesFromTheServersAnswer()
    {
        var api = new FakeApi();
        // canUseRuntime false proves that CanUseRuntime comes from the answer rather than from
        // IsActive. The wallet and release are set so the test can check they are passed through
        // as given.
        var session = TestLicense.Session(canUseRuntime: false, new Wallet("hourly", 12_345, 5_000), "configured") with { LatestRelease = new Release("test", "2.0.0", true) };
        var license = await TestLicense.ActiveAsync(api, session);
        Assert.Equal((true, false, "Pro", 30, "configured", "token"),
            (license.IsActive, license.CanUseRuntime, license.Plan, license.DaysRemaining, license.CabinetState, api.SessionToken));
        Assert.Equal((session.Wallet, session.LatestRelease), (license.Wallet, license.LatestRelease));
        var request = (LicenseActivationRequest)api.Calls[^1].Args[0]!;
        // The request carries the version given to LicenseManager in TestLicense.Create, together
        // with the channel "stable".
        Assert.Equal(("1.0.0", "stable"), (request.ClientVersion, request.Channel));
    }
}
