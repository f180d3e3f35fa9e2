namespace PubgRecoilController.Models;

public sealed record MaintenanceNotice(string? Message, DateTimeOffset? EndsAt, int? RetryAfterSeconds);

public enum LicenseRestoreOutcome { Connected, NoLicense, ActivationNeeded, TwoFactorRequired, ServerUnavailable }

public enum ServerConnectionState { Online, Unavailable, Maintenance }

/// <summary>
/// Sent for a key, a promo code or a session restore; Proof is null when the device key is unavailable.
/// </summary>
public sealed record LicenseActivationRequest(string Key, string DeviceId, string ClientVersion, string Channel, DeviceProof? Proof);

public sealed record Wallet(string? Mode, long BalanceMinor, long? HourlyPriceMinor);

public sealed record Release(string Channel, string Version, bool Mandatory);

/// <summary>
/// The server's view of a licence session; every licence answer carries it.
/// </summary>
public sealed record LicenseSessionDto(
    string SessionToken,
    DateTimeOffset SessionExpiresAt,
    bool Active,
    string? Plan,
    DateTimeOffset? LicenseExpiresAt,
    DateTimeOffset? RuntimeExpiresAt,
    int DaysRemaining,
    bool CanUseRuntime,
    Wallet? Wallet,
    Release? LatestRelease,
    string? CabinetState);

public sealed record PromoClaim(string LicenseKey, bool AlreadyClaimed, int DurationHours, DateTimeOffset LicenseExpiresAt, LicenseSessionDto Session);

public sealed record DeviceInfo(string Id, string Name, bool IsCurrent, bool IsDetached, DateTimeOffset? LastSeenAt);

public sealed record TelegramLinkedChat(string Name, DateTimeOffset? LinkedAt);

public sealed record TelegramCode(string Code, string? DeepLink, string? BotUsername, DateTimeOffset ExpiresAt, IReadOnlyList<TelegramLinkedChat> Linked);

public sealed record TelegramStatus(bool Available, IReadOnlyList<TelegramLinkedChat> Linked);

public sealed record CabinetLink(string Url);
