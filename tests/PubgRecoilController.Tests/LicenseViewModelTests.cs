/*
 * Drives LicenseViewModel through its commands over a LicenseManager built by TestLicense. By
 * default FakeApi activates successfully and returns three devices, and a test replaces a handler
 * to get an error. Each test sets properties, runs a command and reads the message, flags and
 * device list. Together they cover server errors shown as messages, promo claims, offline
 * sign-out, key masking and detach confirmation. xUnit creates a new instance per test, so the
 * constructor's handlers and folder are fresh each time.
 */
using System.Net;
using System.Net.Http;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

public class LicenseViewModelTests
{
    private const string Activate = nameof(IApiClient.ActivateLicenseAsync), Promo = nameof(IApiClient.ActivatePromoAsync), Detach = nameof(IApiClient.DetachDeviceAsync);
    /// <summary>
    /// Old differs from Laptop only in the fourth constructor value, and the view model refuses to
    /// start a detach for it.
    /// </summary>
    private static readonly DeviceInfo Laptop = new("d2", "Laptop", false, false, null), Old = new("d3", "Old", false, true, null);
    private readonly FakeApi _api = new();
    private readonly LicenseManager _license;
    private readonly LicenseViewModel _vm;

    public LicenseViewModelTests()
    {
        var (license, settings, folder) = TestLicense.Create(_api);
        // A second SecureStorage over the same secure folder lets the view model's
        // DeviceIdentityService read the data the manager's instance wrote.
        var storage = new SecureStorage(Path.Combine(folder, "secure")) { Protect = data => data, Unprotect = data => data };
        _api.On[Activate] = _ => TestLicense.Session();
        _api.On[nameof(IApiClient.GetDevicesAsync)] = _ => (IReadOnlyList<DeviceInfo>)[new("d1", "Desk", true, false, null), Laptop, Old];
        _license = license;
        _vm = new LicenseViewModel(license, new DeviceIdentityService(storage), settings);
    }

    /// <summary>
    /// Sets the key as the bound text box would and awaits the command, so the assertions run after
    /// it has finished.
    /// </summary>
    private Task ActivateAsync(string key)
    {
        _vm.ActivationKey = key;
        return _vm.ActivateCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task ActivationShowsTheServersAnswer()
    {
        _api.On[Activate] = _ => throw new ApiException("Key is blocked", HttpStatusCode.Forbidden);
        await ActivateAsync("BAD-KEY");
        Assert.Equal(("Key is blocked", false), (_vm.Message, _vm.IsActive));

        _api.On[Activate] = _ => TestLicense.Session();
        await ActivateAsync("ABCD-EFGH-IJKL");
        // The three devices come from the constructor's GetDevicesAsync handler, loaded once
        // activation succeeds.
        Assert.Equal((true, "Pro", 3), (_vm.IsActive, _vm.Plan, _vm.Devices.Count));
        Assert.NotEqual("Key is blocked", _vm.Message);
    }

    [Fact]
    public async Task PromoCodeIsClaimedRestoredOrRefused()
    {
        var until = new DateTimeOffset(2030, 1, 2, 3, 4, 0, TimeSpan.Zero);
        _api.On[Promo] = _ => throw new ApiException("Code expired", HttpStatusCode.Gone);
        _vm.PromoCode = "WINTER";
        await _vm.ActivatePromoCommand.ExecuteAsync(null);
        // A refused code stays in the box so it can be corrected.
        Assert.Equal(("Code expired", "WINTER"), (_vm.Message, _vm.PromoCode));

        foreach (var already in new[] { false, true })
        {
            // The loop variable is captured per iteration, so the handler reports a new claim
            // first and an earlier claim second.
            _api.On[Promo] = _ => new PromoClaim("PURC-PROMO-1234", already, 72, until, TestLicense.Session());
            _vm.PromoCode = "WINTER";
            await _vm.ActivatePromoCommand.ExecuteAsync(null);
            Assert.Equal((true, ""), (_vm.IsActive, _vm.PromoCode));
            // In both cases the end time appears in the local short date-time format "g".
            Assert.Contains(until.LocalDateTime.ToString("g"), _vm.Message);
            // Only a new claim names its duration; a restored one keeps its earlier end.
            Assert.Equal(!already, _vm.Message.Contains("72"));
        }
    }

    [Fact]
    public async Task SignOutWipesTheLicenceEvenOffline()
    {
        await ActivateAsync("ABCD-EFGH-IJKL");
        // A network failure from EndSessionAsync does not stop the local wipe, and the call is
        // still attempted exactly once.
        _api.On[nameof(IApiClient.EndSessionAsync)] = _ => throw new HttpRequestException("offline");
        await _vm.SignOutCommand.ExecuteAsync(null);
        Assert.Equal((1, false, false, "", 0), (_api.Count(nameof(IApiClient.EndSessionAsync)), _vm.IsActive, _vm.HasLicenseKey, _vm.ActivationKey, _vm.Devices.Count));
        _api.On[nameof(IApiClient.CheckStatusAsync)] = _ => null;
        // Restore finds nothing afterwards, so the key was removed from storage and not only from
        // the view.
        await _license.TryRestoreAsync();
        Assert.Equal(LicenseRestoreOutcome.NoLicense, _license.LastRestoreOutcome);
    }

    [Fact]
    public async Task KeyIsMaskedCopiedAndHiddenAgainForAnotherKey()
    {
        await ActivateAsync("ABCD-EFGH-IJKL");
        // The mask keeps the first nine characters and appends eight bullets whatever the length.
        // "ABCD-EFGH-IJKL" hides five characters, yet eight bullets show.
        Assert.Equal("ABCD-EFGH••••••••", _vm.DisplayedLicenseKey);
        _vm.ToggleLicenseKeyVisibilityCommand.Execute(null);
        Assert.Equal("ABCD-EFGH-IJKL", _vm.DisplayedLicenseKey);
        string? copied = null;
        // Clipboard writes go through a replaceable delegate, so the test captures the text
        // instead of touching the system clipboard.
        _vm.WriteLicenseKeyToClipboard = text => copied = text;
        _vm.CopyLicenseKeyCommand.Execute(null);
        Assert.Equal("ABCD-EFGH-IJKL", copied);
        Assert.NotEmpty(_vm.LicenseKeyMessage);

        await ActivateAsync("WXYZ-1234-5678");
        // Activating a different key hides it again and clears the copy message.
        Assert.Equal(("WXYZ-1234••••••••", ""), (_vm.DisplayedLicenseKey, _vm.LicenseKeyMessage));
    }

    [Fact]
    public async Task DetachNeedsAConfirmationAndKeepsItOnFailure()
    {
        await ActivateAsync("ABCD-EFGH-IJKL");
        // Requesting Old leaves nothing pending, so no confirmation is offered for it.
        _vm.RequestDetachCommand.Execute(Old);
        Assert.Null(_vm.PendingDetachDevice);
        _vm.RequestDetachCommand.Execute(Laptop);
        _vm.CancelDetachCommand.Execute(null);
        Assert.Null(_vm.PendingDetachDevice);

        _vm.RequestDetachCommand.Execute(Laptop);
        // A request only marks the device as pending; nothing reaches the server before
        // confirmation.
        Assert.Equal(0, _api.Count(Detach));
        _api.On[Detach] = _ => throw new ApiException("Try later", HttpStatusCode.TooManyRequests);
        await _vm.ConfirmDetachCommand.ExecuteAsync(null);
        // On failure the error is shown and the device stays pending, so the confirmation can be
        // repeated.
        Assert.Equal(("Try later", Laptop), (_vm.Message, _vm.PendingDetachDevice));
        _api.On[Detach] = _ => null;
        await _vm.ConfirmDetachCommand.ExecuteAsync(null);
        Assert.Null(_vm.PendingDetachDevice);
        // The detach request carries the device id, "d2", not its name.
        Assert.Equal("d2", _api.Calls.Last(call => call.Name == Detach).Args[0]);
    }
}
