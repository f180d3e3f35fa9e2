namespace PubgRecoilController.Models;

public sealed record AppReview(int Rating, string Body, int RewardMinutes, long? RewardMinor, DateTimeOffset CreatedAt);

public sealed record AppReviewStateDto(bool CanReview, long? RewardMinor, int RewardMinutes, bool Promo, AppReview? Review, DateTimeOffset? LicenseExpiresAt);
