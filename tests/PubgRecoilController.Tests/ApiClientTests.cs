/*
 * Runs ApiClient over an HttpClient whose handler is FakeServer, which answers with a prepared
 * JSON reply and records the request it saw. The tests check how each failure becomes an
 * ApiException: a 503 maintenance body, a client error with the server's code, and a connection
 * that never got a status.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class ApiClientTests
{
    private readonly FakeServer _server = new();
    private readonly ApiClient _api;

    /// <summary>
    /// The base address ends in a slash so relative routes resolve under /api/, and the session
    /// token appears as a Bearer header in Seen.
    /// </summary>
    public ApiClientTests() => _api = new(new HttpClient(_server) { BaseAddress = new Uri("http://127.0.0.1/api/") }) { SessionToken = "secret" };

    private void Answer(HttpStatusCode status, string body) => _server.AnswerJson(status, body);

    [Fact]
    public async Task MaintenanceAnswerCarriesItsNotice()
    {
        Answer(HttpStatusCode.ServiceUnavailable, """{"error":"Works","code":"maintenance","maintenance":{"message":"Back at 20:00","endsAt":"2030-01-01T20:00:00Z","retryAfterSeconds":20}}""");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.CheckStatusAsync());
        Assert.True(ex.IsServerUnavailable);
        Assert.Equal(new MaintenanceNotice("Back at 20:00", new DateTimeOffset(2030, 1, 1, 20, 0, 0, TimeSpan.Zero), 20), ex.Maintenance);
    }

    [Fact]
    public async Task ClientErrorCarriesTheServersMessageAndCode()
    {
        Answer(HttpStatusCode.NotFound, """{"error":"No such device","code":"device_not_found"}""");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.DetachDeviceAsync("a b"));
        // The id "a b" is escaped to a%20b in the path, so callers pass raw device ids.
        Assert.Equal("DELETE http://127.0.0.1/api/license/devices/a%20b Bearer secret", _server.Seen);
        Assert.Equal(("No such device", "device_not_found", HttpStatusCode.NotFound, false), (ex.Message, ex.ErrorCode, ex.StatusCode, ex.IsServerUnavailable));
    }

    [Fact]
    public async Task ConnectionFailureMeansTheServerIsUnavailable()
    {
        // Answer throws instead of replying, so no HTTP status exists and StatusCode stays null.
        _server.Answer = () => throw new HttpRequestException(HttpRequestError.SecureConnectionError, "handshake failed");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.CheckStatusAsync());
        // The inner exception keeps the failed TLS handshake visible.
        Assert.Equal((true, null, HttpRequestError.SecureConnectionError), (ex.IsServerUnavailable, ex.StatusCode, (ex.InnerException as HttpRequestException)?.HttpRequestError));
    }
}
