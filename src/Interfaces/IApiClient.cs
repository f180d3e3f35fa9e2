using PubgRecoilController.Models;

namespace PubgRecoilController.Interfaces;

/// <summary>
/// The program's HTTP API. Every failure surfaces as ApiException, HttpRequestException or
/// TaskCanceledException; calls marked by a licence session need SessionToken.
/// </summary>
public interface IApiClient
{
    string? SessionToken { get; set; }

    Task CheckStatusAsync(CancellationToken cancellationToken = default);
    Task<LicenseSessionDto> ActivateLicenseAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);
    Task<PromoClaim> ActivatePromoAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);
    Task<LicenseSessionDto> RestoreSessionAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);
    Task<LicenseSessionDto> RefreshSessionAsync(CancellationToken cancellationToken = default);
    Task EndSessionAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken = default);
    Task DetachDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<CabinetLink> CreateCabinetLinkAsync(CancellationToken cancellationToken = default);
    Task<CabinetLink> CreateRenewalLinkAsync(CancellationToken cancellationToken = default);
    Task<TelegramCode> CreateTelegramCodeAsync(CancellationToken cancellationToken = default);
    Task<TelegramStatus> GetTelegramStatusAsync(CancellationToken cancellationToken = default);

    Task<AppReviewStateDto> GetReviewStateAsync();
    Task<AppReviewStateDto> PostponeReviewAsync();
    Task<AppReviewStateDto> SubmitReviewAsync(int rating, string body);

    Task<IReadOnlyList<SupportTicketDto>> GetSupportTicketsAsync(CancellationToken cancellationToken);
    Task CreateSupportTicketWithImagesAsync(string subject, string message, SupportImageUpload[] images);
    Task ReplySupportTicketWithImagesAsync(long ticketId, string message, SupportImageUpload[] images);
    Task<byte[]> GetSupportImageAsync(string url, CancellationToken cancellationToken);

    Task<AwardsSummaryDto> GetAwardsAsync();
    Task<byte[]> GetAwardImageAsync(string path, CancellationToken cancellationToken = default);

    Task<MapCalibrationResult> CalibrateMapAsync(MapCalibrationRequest request);
    Task<MapMeasurementResult> MeasureDistanceAsync(MapMeasurementRequest request);
    Task<IReadOnlyList<MapCalibrationInfo>> GetMapCalibrationsAsync();
    Task<int> ResetMapCalibrationsAsync(string mapSlug);
    Task<int> ResetMapCalibrationAsync(string mapSlug, int zoomLevel);
    Task<IReadOnlyList<SecretRoomMap>> GetSecretRoomMapsAsync(CancellationToken cancellationToken = default);

    Task<WinterCaseDto> GetWinterCaseAsync(CancellationToken cancellationToken);
    Task<WinterCasePairingDto> PairWinterCaseAsync(CancellationToken cancellationToken);
    Task<WinterCaseDto> OpenWinterCaseAsync(CancellationToken cancellationToken);
    Task<WinterCaseDto> ClaimWinterCaseReviewAsync(string body, int rating, bool publishReview, CancellationToken cancellationToken);
}
