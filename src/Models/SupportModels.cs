namespace PubgRecoilController.Models;

public sealed record SupportMessageDto(long Id, bool FromSupport, string Body, IReadOnlyList<string> Images, DateTimeOffset CreatedAt);

public sealed record SupportTicketDto(long Id, string Subject, string Status, DateTimeOffset UpdatedAt, IReadOnlyList<SupportMessageDto> Messages);

public sealed record SupportImageUpload(string Base64);
