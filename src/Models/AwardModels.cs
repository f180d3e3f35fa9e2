namespace PubgRecoilController.Models;

public sealed record AwardDto(string Key, string Group, string Title, string ImagePng, bool Owned, int? Level, int? AwardsNeeded, int? LevelsLeft, int? AwardsLeft, double Percent);

public sealed record LevelInfoDto(int Level, int Xp, int? NextXp, int TodayXp, int Streak, int StreakDays, double Fraction);

public sealed record AwardDiscount(double Permanent, double Rank, double Cap, double Legacy);

public sealed record AwardsSummaryDto(
    bool Promo,
    AwardDto? Rank,
    AwardDto? NextRank,
    LevelInfoDto Level,
    AwardDiscount Discount,
    int EarnedCount,
    IReadOnlyList<AwardDto> Items,
    int BonusDaysTotal,
    long BonusMinorTotal,
    string? ProfileUrl,
    int PaidDays,
    bool WalletEnabled);
