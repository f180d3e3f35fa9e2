/*
 * Adds device proof headers to each outgoing HTTP request and records the server's Date header for
 * ServerClock. SendAsync signs the request and sends it through SendObservedAsync. When a signed
 * request gets a 422 response whose body contains the clock-skew code, SendAsync disposes that
 * response, signs the request again with the newly observed clock and sends it once more.
 */
using System.Net;
using System.Net.Http;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

public sealed class DeviceProofHandler(DeviceIdentityService identity) : DelegatingHandler
{
    private DeviceIdentityService _identity = identity;
    private const string ClockSkewCode = "device_clock_skew";
    private static readonly string[] ProofHeaders =
    [
        "X-Device-Key-Id", "X-Device-Proof-Version", "X-Device-Timestamp", "X-Device-Nonce",
        "X-Device-Signature", "X-Device-Key-Provider", "X-Device-Public-Key"
    ];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var signed = await SignAsync(request, cancellationToken);
        var response = await SendObservedAsync(request, cancellationToken);
        // An unsigned request is never retried, and a signed one is retried at most once.
        if (signed && response.StatusCode == HttpStatusCode.UnprocessableEntity && await IsClockSkewAsync(response, cancellationToken))
        {
            response.Dispose();
            // The timestamp and nonce have to be new; ServerClock has just seen the rejected
            // response's Date.
            await SignAsync(request, cancellationToken);
            response = await SendObservedAsync(request, cancellationToken);
        }
        return response;
    }

    private async Task<bool> SignAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Stale proof headers are removed first so that re-signing does not add second values. If
        // no key is available, the request goes out unsigned.
        foreach (var header in ProofHeaders) request.Headers.Remove(header);
        var proof = await _identity.CreateRequestProofAsync(request, App.Version, cancellationToken);
        if (proof is null) return false;
        request.Headers.TryAddWithoutValidation("X-Device-Key-Id", proof.KeyId);
        request.Headers.TryAddWithoutValidation("X-Device-Proof-Version", proof.Version);
        request.Headers.TryAddWithoutValidation("X-Device-Timestamp", proof.Timestamp);
        request.Headers.TryAddWithoutValidation("X-Device-Nonce", proof.Nonce);
        request.Headers.TryAddWithoutValidation("X-Device-Signature", proof.Signature);
        request.Headers.TryAddWithoutValidation("X-Device-Key-Provider", proof.Provider);
        request.Headers.TryAddWithoutValidation("X-Device-Public-Key", proof.PublicKey);
        return true;
    }

    private async Task<HttpResponseMessage> SendObservedAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.Headers.Date is { } serverTime) ServerClock.Observe(serverTime, DateTimeOffset.UtcNow);
        return response;
    }

    private static async Task<bool> IsClockSkewAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        (await response.Content.ReadAsStringAsync(cancellationToken)).Contains(ClockSkewCode, StringComparison.Ordinal);
}
