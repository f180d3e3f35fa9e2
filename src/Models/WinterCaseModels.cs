namespace PubgRecoilController.Models;

public sealed record WinterCaseCampaign(bool CaseEnabled);

public sealed record WinterCaseIdentity(string Kind);

public sealed record WinterCasePrize(string Kind, int Amount, int Weight);

public sealed record WinterCaseReceiptDto(string Kind, int Amount, DateTimeOffset? ClaimedAt, string? GiftKey);

public sealed record WinterCaseDto(WinterCaseCampaign Campaign, WinterCaseIdentity? Identity, WinterCaseReceiptDto? Result, bool CanSpin, bool CanClaim, IReadOnlyList<WinterCasePrize> Prizes);

public sealed record WinterCasePairingDto(string Code, string? VerifyUrl);
