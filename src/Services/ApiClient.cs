using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

/// <summary>
/// IApiClient over one HttpClient whose BaseAddress is the API root; routes are relative to it.
/// </summary>
public sealed class ApiClient(HttpClient http) : IApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = http;

    public string? SessionToken { get; set; }

    public async Task CheckStatusAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Get, "status", null, cancellationToken)).Dispose();

    public Task<LicenseSessionDto> ActivateLicenseAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync<LicenseSessionDto>(HttpMethod.Post, "license/activate", request, cancellationToken);

    public Task<PromoClaim> ActivatePromoAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync<PromoClaim>(HttpMethod.Post, "license/promo", request, cancellationToken);

    public Task<LicenseSessionDto> RestoreSessionAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync<LicenseSessionDto>(HttpMethod.Post, "license/restore", request, cancellationToken);

    public Task<LicenseSessionDto> RefreshSessionAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<LicenseSessionDto>(HttpMethod.Get, "license/session", null, cancellationToken);

    public async Task EndSessionAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Delete, "license/session", null, cancellationToken)).Dispose();

    public async Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default) =>
        await ReadAsync<List<DeviceInfo>>(HttpMethod.Get, "license/devices", null, cancellationToken);

    public async Task DetachDeviceAsync(string deviceId, CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Delete, $"license/devices/{Uri.EscapeDataString(deviceId)}", null, cancellationToken)).Dispose();

    public Task<CabinetLink> CreateCabinetLinkAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<CabinetLink>(HttpMethod.Post, "license/cabinet-link", null, cancellationToken);

    public Task<CabinetLink> CreateRenewalLinkAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<CabinetLink>(HttpMethod.Post, "license/renewal-link", null, cancellationToken);

    public Task<TelegramCode> CreateTelegramCodeAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<TelegramCode>(HttpMethod.Post, "license/telegram/code", null, cancellationToken);

    public Task<TelegramStatus> GetTelegramStatusAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<TelegramStatus>(HttpMethod.Get, "license/telegram", null, cancellationToken);

    public Task<AppReviewStateDto> GetReviewStateAsync() =>
        ReadAsync<AppReviewStateDto>(HttpMethod.Get, "review", null, CancellationToken.None);

    public Task<AppReviewStateDto> PostponeReviewAsync() =>
        ReadAsync<AppReviewStateDto>(HttpMethod.Post, "review/postpone", null, CancellationToken.None);

    public Task<AppReviewStateDto> SubmitReviewAsync(int rating, string body) =>
        ReadAsync<AppReviewStateDto>(HttpMethod.Post, "review", new { rating, body }, CancellationToken.None);

    public async Task<IReadOnlyList<SupportTicketDto>> GetSupportTicketsAsync(CancellationToken cancellationToken) =>
        await ReadAsync<List<SupportTicketDto>>(HttpMethod.Get, "support/tickets", null, cancellationToken);

    public async Task CreateSupportTicketWithImagesAsync(string subject, string message, SupportImageUpload[] images) =>
        (await SendAsync(HttpMethod.Post, "support/tickets", new { subject, message, images }, CancellationToken.None)).Dispose();

    public async Task ReplySupportTicketWithImagesAsync(long ticketId, string message, SupportImageUpload[] images) =>
        (await SendAsync(HttpMethod.Post, $"support/tickets/{ticketId}/replies", new { message, images }, CancellationToken.None)).Dispose();

    public Task<byte[]> GetSupportImageAsync(string url, CancellationToken cancellationToken) => ReadBytesAsync(url, cancellationToken);

    public Task<AwardsSummaryDto> GetAwardsAsync() =>
        ReadAsync<AwardsSummaryDto>(HttpMethod.Get, "awards", null, CancellationToken.None);

    public Task<byte[]> GetAwardImageAsync(string path, CancellationToken cancellationToken = default) => ReadBytesAsync(path, cancellationToken);

    public Task<MapCalibrationResult> CalibrateMapAsync(MapCalibrationRequest request) =>
        ReadAsync<MapCalibrationResult>(HttpMethod.Post, "map/calibrations", request, CancellationToken.None);

    public Task<MapMeasurementResult> MeasureDistanceAsync(MapMeasurementRequest request) =>
        ReadAsync<MapMeasurementResult>(HttpMethod.Post, "map/measure", request, CancellationToken.None);

    public async Task<IReadOnlyList<MapCalibrationInfo>> GetMapCalibrationsAsync() =>
        await ReadAsync<List<MapCalibrationInfo>>(HttpMethod.Get, "map/calibrations", null, CancellationToken.None);

    public async Task<int> ResetMapCalibrationsAsync(string mapSlug) =>
        (await ReadAsync<DeletedCount>(HttpMethod.Delete, $"map/calibrations/{Uri.EscapeDataString(mapSlug)}", null, CancellationToken.None)).Deleted;

    public async Task<int> ResetMapCalibrationAsync(string mapSlug, int zoomLevel) =>
        (await ReadAsync<DeletedCount>(HttpMethod.Delete, $"map/calibrations/{Uri.EscapeDataString(mapSlug)}/{zoomLevel}", null, CancellationToken.None)).Deleted;

    public async Task<IReadOnlyList<SecretRoomMap>> GetSecretRoomMapsAsync(CancellationToken cancellationToken = default) =>
        await ReadAsync<List<SecretRoomMap>>(HttpMethod.Get, "map/secret-rooms", null, cancellationToken);

    public Task<WinterCaseDto> GetWinterCaseAsync(CancellationToken cancellationToken) =>
        ReadAsync<WinterCaseDto>(HttpMethod.Get, "winter-case", null, cancellationToken);

    public Task<WinterCasePairingDto> PairWinterCaseAsync(CancellationToken cancellationToken) =>
        ReadAsync<WinterCasePairingDto>(HttpMethod.Post, "winter-case/pair", null, cancellationToken);

    public Task<WinterCaseDto> OpenWinterCaseAsync(CancellationToken cancellationToken) =>
        ReadAsync<WinterCaseDto>(HttpMethod.Post, "winter-case/open", null, cancellationToken);

    public Task<WinterCaseDto> ClaimWinterCaseReviewAsync(string body, int rating, bool publishReview, CancellationToken cancellationToken) =>
        ReadAsync<WinterCaseDto>(HttpMethod.Post, "winter-case/claim", new { body, rating, publishReview }, cancellationToken);

    private async Task<TResult> ReadAsync<TResult>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(method, route, body, cancellationToken);
        try
        {
            return await response.Content.ReadFromJsonAsync<TResult>(Json, cancellationToken)
                ?? throw new ApiException(T("The server sent an empty answer.", "Сервер прислал пустой ответ."), response.StatusCode);
        }
        catch (JsonException ex)
        {
            throw new ApiException(T("The server sent an unreadable answer.", "Сервер прислал нечитаемый ответ."), ex);
        }
    }

    private async Task<byte[]> ReadBytesAsync(string route, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, route.TrimStart('/'), null, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(route, UriKind.RelativeOrAbsolute));
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        // The session token goes only to the API itself, never to an absolute link elsewhere.
        if (SessionToken is { } token && !request.RequestUri!.IsAbsoluteUri)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        // The inner exception keeps HttpRequestError, so a failed TLS handshake stays visible.
        catch (HttpRequestException ex)
        {
            throw new ApiException(T("The server cannot be reached.", "Сервер недоступен."), ex) { IsServerUnavailable = true };
        }

        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            throw await ErrorAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// The server answers errors as {"error": text, "code": id}; a 503 with a "maintenance" notice
    /// means planned maintenance. Any 5xx counts as the server being unavailable.
    /// </summary>
    private static async Task<ApiException> ErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorBody? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
        }

        var status = response.StatusCode;
        var message = !string.IsNullOrWhiteSpace(error?.Error) ? error.Error
            : status == HttpStatusCode.Unauthorized ? T("The licence session has ended. Activate the licence again.", "Сессия лицензии завершена. Активируйте лицензию снова.")
            : T($"The server answered with an error ({(int)status}).", $"Сервер ответил ошибкой ({(int)status}).");
        return new ApiException(message, status)
        {
            IsServerUnavailable = (int)status >= 500,
            ErrorCode = error?.Code,
            Maintenance = status == HttpStatusCode.ServiceUnavailable ? error?.Maintenance : null
        };
    }

    private static string T(string english, string russian)
        => LocalizationService.Instance.IsEnglish ? english : russian;

    private sealed record ErrorBody(string? Error, string? Code, MaintenanceNotice? Maintenance);

    private sealed record DeletedCount(int Deleted);
}
