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
        Assert.True(await license.ActivateAsync(" ABCD-EFGH-IJKL "));
        var restarted = TestLicense.Create(api, folder).License;
        api.On[nameof(IApiClient.CheckStatusAsync)] = _ => null;
        api.On[nameof(IApiClient.RestoreSessionAsync)] = _ => TestLicense.Session();
        Assert.False(restarted.IsActive);
        Assert.True(await restarted.TryRestoreAsync());
        Assert.Equal(LicenseRestoreOutcome.Connected, restarted.LastRestoreOutcome);
        Assert.True(restarted.IsActive);
        Assert.Equal("ABCD-EFGH-IJKL", restarted.LicenseKey);
        Assert.Equal("ABCD-EFGH-IJKL", ((LicenseActivationRequest)api.Calls[^1].Args[0]!).Key);
    }
}
