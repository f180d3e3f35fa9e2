/*
 * Supplies what the other tests share. FakeApi answers each IApiClient call from a dictionary of
 * handlers keyed by member name, and logs every call with its arguments. FakeServer sits under an
 * HttpClient, returns a configurable response and records the method, URI and Authorization header
 * of the latest request. TestLicense builds a real LicenseManager, SecureStorage and
 * ClientSettingsService over a FakeApi in a temporary folder. Tests set On entries before calling
 * the code under test, read Calls afterwards, and make a handler throw to get a server error.
 */
using System.Net.Http;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

// LocalizationService.Instance is one shared language for the whole program, so tests that set
// it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PubgRecoilController.Tests;

/// <summary>
/// IApiClient test double: each call is recorded and answered by the handler set under its member
/// name; a call without a handler fails as a 404 would.
/// </summary>
internal sealed class FakeApi : IApiClient
{
    /// <summary>
    /// Handlers are keyed by the IApiClient member name, which tests write with nameof. Each
    /// handler gets the call's non-token arguments in the order Run received them. Its result is
    /// cast to the member's result type, so a handler returning the wrong type ends in a faulted
    /// task.
    /// </summary>
    public Dictionary<string, Func<object?[], object?>> On { get; } = [];
    /// <summary>
    /// Each call is appended before its handler runs, so calls that fail are listed too; Args never
    /// includes the CancellationToken.
    /// </summary>
    public List<(string Name, object?[] Args)> Calls { get; } = [];
    /// <summary>
    /// Nothing in FakeApi sets this; LicenseManagerTests reads it to see which token the manager
    /// handed over after activation.
    /// </summary>
    public string? SessionToken { get; set; }

    /// <summary>
    /// Counts recorded calls by member name, including calls that failed.
    /// </summary>
    public int Count(string name) => Calls.Count(call => call.Name == name);

    /// <summary>
    /// Records the call first, then resolves it. An exception from a missing handler, from the
    /// handler itself or from the cast is returned as a faulted task rather than thrown. It
    /// therefore surfaces when the caller awaits, as it would with a real asynchronous client.
    /// </summary>
    private Task<T> Run<T>(string name, params object?[] args)
    {
        Calls.Add((name, args));
        try
        {
            // To the code under test, a member with no handler looks like an HTTP 404
            // ApiException.
            if (!On.TryGetValue(name, out var handler)) throw new ApiException("Not found", System.Net.HttpStatusCode.NotFound);
            // A handler returning null for a reference type gives a null result, which is how the
            // members without a result complete successfully.
            return Task.FromResult((T)handler(args)!);
        }
        catch (Exception ex)
        {
            return Task.FromException<T>(ex);
        }
    }

    /// <summary>
    /// Members without a result share the generic path with T = object?, so a handler such as `_
    /// =&gt; null` completes them.
    /// </summary>
    private Task Run(string name, params object?[] args) => Run<object?>(name, args);

    /// <summary>
    /// Each member passes its own name and its arguments in declaration order. Handlers and tests
    /// index into that array: Args[0] is the LicenseActivationRequest for the licence calls.
    /// </summary>
    public Task CheckStatusAsync(CancellationToken c = default) => Run(nameof(CheckStatusAsync));
    public Task<LicenseSessionDto> ActivateLicenseAsync(LicenseActivationRequest r, CancellationToken c = default) => Run<LicenseSessionDto>(nameof(ActivateLicenseAsync), r);
    public Task<PromoClaim> ActivatePromoAsync(LicenseActivationRequest r, CancellationToken c = default) => Run<PromoClaim>(nameof(ActivatePromoAsync), r);
    public Task<LicenseSessionDto> RestoreSessionAsync(LicenseActivationRequest r, CancellationToken c = default) => Run<LicenseSessionDto>(nameof(RestoreSessionAsync), r);
    public Task<LicenseSessionDto> RefreshSessionAsync(CancellationToken c = default) => Run<LicenseSessionDto>(nameof(RefreshSessionAsync));
    public Task EndSessionAsync(CancellationToken c = default) => Run(nameof(EndSessionAsync));
    public Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken c = default) => Run<IReadOnlyList<DeviceInfo>>(nameof(GetDevicesAsync));
    public Task DetachDeviceAsync(string id, CancellationToken c = default) => Run(nameof(DetachDeviceAsync), id);
    public Task<CabinetLink> CreateCabinetLinkAsync(CancellationToken c = default) => Run<CabinetLink>(nameof(CreateCabinetLinkAsync));
    public Task<CabinetLink> CreateRenewalLinkAsync(CancellationToken c = default) => Run<CabinetLink>(nameof(CreateRenewalLinkAsync));
    public Task<TelegramCode> CreateTelegramCodeAsync(CancellationToken c = default) => Run<TelegramCode>(nameof(CreateTelegramCodeAsync));
    public Task<TelegramStatus> GetTelegramStatusAsync(CancellationToken c = default) => Run<TelegramStatus>(nameof(GetTelegramStatusAsync));
    public Task<AppReviewStateDto> GetReviewStateAsync() => Run<AppReviewStateDto>(nameof(GetReviewStateAsync));
    public Task<AppReviewStateDto> PostponeReviewAsync() => Run<AppReviewStateDto>(nameof(PostponeReviewAsync));
    public Task<AppReviewStateDto> SubmitReviewAsync(int rating, string body) => Run<AppReviewStateDto>(nameof(SubmitReviewAsync), rating, body);
    public Task<IReadOnlyList<SupportTicketDto>> GetSupportTicketsAsync(CancellationToken c) => Run<IReadOnlyList<SupportTicketDto>>(nameof(GetSupportTicketsAsync));
    public Task CreateSupportTicketWithImagesAsync(string subject, string message, SupportImageUpload[] images) => Run(nameof(CreateSupportTicketWithImagesAsync), subject, message, images);
    public Task ReplySupportTicketWithImagesAsync(long id, string message, SupportImageUpload[] images) => Run(nameof(ReplySupportTicketWithImagesAsync), id, message, images);
    public Task<byte[]> GetSupportImageAsync(string url, CancellationToken c) => Run<byte[]>(nameof(GetSupportImageAsync), url);
    public Task<AwardsSummaryDto> GetAwardsAsync() => Run<AwardsSummaryDto>(nameof(GetAwardsAsync));
    public Task<byte[]> GetAwardImageAsync(string path, CancellationToken c = default) => Run<byte[]>(nameof(GetAwardImageAsync), path);
    public Task<MapCalibrationResult> CalibrateMapAsync(MapCalibrationRequest r) => Run<MapCalibrationResult>(nameof(CalibrateMapAsync), r);
    public Task<MapMeasurementResult> MeasureDistanceAsync(MapMeasurementRequest r) => Run<MapMeasurementResult>(nameof(MeasureDistanceAsync), r);
    public Task<IReadOnlyList<MapCalibrationInfo>> GetMapCalibrationsAsync() => Run<IReadOnlyList<MapCalibrationInfo>>(nameof(GetMapCalibrationsAsync));
    public Task<int> ResetMapCalibrationsAsync(string slug) => Run<int>(nameof(ResetMapCalibrationsAsync), slug);
    public Task<int> ResetMapCalibrationAsync(string slug, int zoom) => Run<int>(nameof(ResetMapCalibrationAsync), slug, zoom);
    public Task<IReadOnlyList<SecretRoomMap>> GetSecretRoomMapsAsync(CancellationToken c = default) => Run<IReadOnlyList<SecretRoomMap>>(nameof(GetSecretRoomMapsAsync));
    public Task<WinterCaseDto> GetWinterCaseAsync(CancellationToken c) => Run<WinterCaseDto>(nameof(GetWinterCaseAsync));
    public Task<WinterCasePairingDto> PairWinterCaseAsync(CancellationToken c) => Run<WinterCasePairingDto>(nameof(PairWinterCaseAsync));
    public Task<WinterCaseDto> OpenWinterCaseAsync(CancellationToken c) => Run<WinterCaseDto>(nameof(OpenWinterCaseAsync));
    /// <summary>
    /// The argument order here is body, rating, publish, unlike SubmitReviewAsync, where the rating
    /// comes first.
    /// </summary>
    public Task<WinterCaseDto> ClaimWinterCaseReviewAsync(string body, int rating, bool publish, CancellationToken c) => Run<WinterCaseDto>(nameof(ClaimWinterCaseReviewAsync), body, rating, publish);
}

/// <summary>
/// Stands where the API server would under the real ApiClient: records the last request and
/// gives the set answer.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// The default is an empty 200. AnswerJson or a direct assignment replaces it, and a factory
    /// gives each request a new HttpResponseMessage.
    /// </summary>
    public Func<HttpResponseMessage> Answer = () => new(System.Net.HttpStatusCode.OK);
    /// <summary>
    /// Only the latest request is kept, as method, absolute URI and Authorization header joined by
    /// spaces. With no Authorization header the text ends in a trailing space, which MapTests
    /// expects.
    /// </summary>
    public string? Seen;

    public void AnswerJson(System.Net.HttpStatusCode status, string body) =>
        Answer = () => new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Seen = $"{request.Method} {request.RequestUri!.AbsoluteUri} {request.Headers.Authorization}";
        return Task.FromResult(Answer());
    }
}

/// <summary>
/// Builds the program's LicenseManager over a FakeApi with storage in a temporary folder; the
/// Windows-only seams (DPAPI, CNG proof) are replaced, nothing else.
/// </summary>
internal static class TestLicense
{
    /// <summary>
    /// Builds a session that is valid for an hour, carries the token "token" and has the values the
    /// tests expect: plan "Pro" and 30 days. Callers choose the runtime flag, the wallet and the
    /// cabinet state.
    /// </summary>
    public static LicenseSessionDto Session(bool canUseRuntime = true, Wallet? wallet = null, string? cabinet = null) => new(
        "token", DateTimeOffset.UtcNow.AddHours(1), true, "Pro", DateTimeOffset.UtcNow.AddDays(30),
        DateTimeOffset.UtcNow.AddDays(30), 30, canUseRuntime, wallet, null, cabinet);

    /// <summary>
    /// Passing an earlier folder reopens the same secure storage and settings, which is how tests
    /// model a restart; without one, a new temporary folder is made. Protect and Unprotect are
    /// identities, so stored bytes round-trip unchanged. CreateProof returning null means no device
    /// proof is attached.
    /// </summary>
    public static (LicenseManager License, ClientSettingsService Settings, string Folder) Create(FakeApi api, string? folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("pubgrc-test").FullName;
        var storage = new SecureStorage(Path.Combine(folder, "secure")) { Protect = data => data, Unprotect = data => data };
        var settings = new ClientSettingsService(folder);
        var license = new LicenseManager(api, storage, new DeviceIdentityService(storage), settings, "1.0.0")
        {
            CreateProof = (_, _, _) => Task.FromResult<DeviceProof?>(null)
        };
        return (license, settings, folder);
    }

    /// <summary>
    /// A licence the fake server said yes to, as after a real activation.
    /// </summary>
    public static async Task<LicenseManager> ActiveAsync(FakeApi api, LicenseSessionDto? session = null)
    {
        // Always uses a new folder, so the returned manager shares storage with no other. The
        // activation handler stays registered for later calls, and the test fails at once if
        // activation returns false.
        var license = Create(api).License;
        api.On[nameof(IApiClient.ActivateLicenseAsync)] = _ => session ?? Session();
        Assert.True(await license.ActivateAsync("ABCD-EFGH-IJKL"));
        return license;
    }
}
