using System.Net;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

public class ProfileTests
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("pubgrc-profile").FullName;

    private static AwardsViewModel Awards(FakeApi api, LicenseManager license) => new(api, new AwardImageCache(api, Folder), license);

    private static ProfileViewModel Profile(FakeApi api, LicenseManager license, ClientSettingsService settings)
    {
        var storage = new SecureStorage(Folder) { Protect = data => data, Unprotect = data => data };
        return new(new AccountViewModel(api, license), new LicenseViewModel(license, new DeviceIdentityService(storage), settings), Awards(api, license));
    }

    [Fact]
    public async Task AwardsFromAnOldServerSayItIsTooOld()
    {
        var api = new FakeApi();
        var awards = Awards(api, await TestLicense.ActiveAsync(api));
        await awards.LoadAsync();
        Assert.Equal(LocalizationService.Instance.Text("Awards.ServerTooOld"), awards.Error);
        Assert.False(awards.HasData);
        Assert.False(awards.IsLoading);
    }

    [Fact]
    public async Task AwardsShowAnyOtherApiErrorAsIs()
    {
        var api = new FakeApi();
        var awards = Awards(api, await TestLicense.ActiveAsync(api));
        api.On[nameof(IApiClient.GetAwardsAsync)] = _ => throw new ApiException("Awards are resting", HttpStatusCode.InternalServerError);
        await awards.LoadAsync();
        Assert.Equal("Awards are resting", awards.Error);
    }

    [Fact]
    public async Task NothingLoadsWithoutAnActiveLicence()
    {
        var api = new FakeApi();
        var (license, settings, _) = TestLicense.Create(api);
        var profile = Profile(api, license, settings);
        await profile.RefreshAsync();
        Assert.Equal(0, api.Count(nameof(IApiClient.GetAwardsAsync)));
        Assert.Equal(0, api.Count(nameof(IApiClient.RefreshSessionAsync)));
        Assert.Equal("—", profile.Account.Plan);
    }

    [Fact]
    public async Task AccountRefreshShowsTheSessionTheServerSent()
    {
        var api = new FakeApi();
        var account = new AccountViewModel(api, await TestLicense.ActiveAsync(api));
        var session = TestLicense.Session(wallet: new Wallet(null, 150000, null)) with { Plan = "Max" };
        api.On[nameof(IApiClient.RefreshSessionAsync)] = _ => session;
        await account.RefreshAsync();
        Assert.Equal("Max", account.Plan);
        Assert.Equal(session.LicenseExpiresAt!.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm"), account.ExpiresAt);
        Assert.True(account.HasWallet);
        Assert.Equal(WalletPresentation.Balance(150000), account.WalletBalance);
        Assert.NotEqual("—", account.RemainingTime);
    }

    [Fact]
    public void SectionsAndTheConnectionsToggle()
    {
        var api = new FakeApi();
        var (license, settings, _) = TestLicense.Create(api);
        var profile = Profile(api, license, settings);
        profile.SelectSectionCommand.Execute("unknown");
        Assert.True(profile.IsOverview);
        profile.SelectSectionCommand.Execute(ProfileViewModel.Rank);
        profile.ShowConnections = false;
        Assert.True(profile.IsRank);
        profile.ShowConnections = true;
        Assert.True(profile.IsConnections);
        profile.ShowConnections = false;
        Assert.True(profile.IsOverview);
    }

    [Fact]
    public async Task RefreshWhileRefreshingReturnsAtOnce()
    {
        var api = new FakeApi();
        var license = await TestLicense.ActiveAsync(api);
        var profile = Profile(api, license, TestLicense.Create(api).Settings);
        Task? second = null;
        api.On[nameof(IApiClient.RefreshSessionAsync)] = _ =>
        {
            // Re-entered once, from inside the first refresh.
            if (api.Count(nameof(IApiClient.RefreshSessionAsync)) == 1) second = profile.RefreshAsync();
            return TestLicense.Session();
        };
        await profile.RefreshAsync();
        Assert.True(second!.IsCompletedSuccessfully);
        Assert.Equal(1, api.Count(nameof(IApiClient.RefreshSessionAsync)));
        Assert.Equal(1, api.Count(nameof(IApiClient.GetAwardsAsync)));
        Assert.False(profile.IsRefreshing);
    }

    [Fact]
    public async Task CheckoutOpensOnlyATrustedShopLink()
    {
        var api = new FakeApi();
        var opened = new List<string>();
        var renewal = new RenewalViewModel(api, await TestLicense.ActiveAsync(api)) { OpenInBrowser = opened.Add };
        api.On[nameof(IApiClient.CreateRenewalLinkAsync)] = _ => new CabinetLink("https://evil.example/pay");
        await renewal.CheckoutCommand.ExecuteAsync(null);
        Assert.Empty(opened);
        api.On[nameof(IApiClient.CreateRenewalLinkAsync)] = _ => new CabinetLink("https://recoil-shop.example/pay/1");
        await renewal.CheckoutCommand.ExecuteAsync(null);
        Assert.Equal(["https://recoil-shop.example/pay/1"], opened);
    }
}
