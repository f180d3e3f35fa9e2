// Stand-in for the winter-case routes, in memory: a caller is identified by its X-Device-Key-Id
// header (sent by the program's DeviceProofHandler), else by its remote address. Telegram sign-in
// is simulated: a pairing counts as confirmed on the caller's next status read. Nothing survives a
// restart, and the gift keys it issues are random strings that no licence route accepts.
using System.Security.Cryptography;

static class WinterCaseRoutes
{
    private const string Bot = "WinterCaseStandInBot";
    private const int MinBody = 10, MaxBody = 2000;

    // Weights are hundredths of a percent and sum to 10000.
    private static readonly Prize[] Prizes =
    [
        new("days", 1, 4000), new("days", 3, 3000), new("days", 7, 1800),
        new("days", 30, 700), new("money", 500, 400), new("money", 1500, 100)
    ];

    private static readonly Dictionary<string, Entry> Entries = [];

    public static void MapWinterCase(this RouteGroupBuilder api)
    {
        api.MapGet("/winter-case", (HttpContext context) => Locked(context, entry =>
        {
            // Sign-in stand-in: the pairing is taken as confirmed in Telegram by now.
            if (entry.PairingCode is not null) entry.Verified = true;
            return Results.Ok(State(entry));
        }));

        api.MapPost("/winter-case/pair", (HttpContext context) => Locked(context, entry =>
        {
            if (entry.Verified) return Error(StatusCodes.Status409Conflict, "already_verified", "This caller is already verified.");
            entry.PairingCode = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
            return Results.Ok(new { code = entry.PairingCode, verifyUrl = $"https://t.me/{Bot}?start=winter_{entry.PairingCode}" });
        }));

        api.MapPost("/winter-case/open", (HttpContext context) => Locked(context, entry =>
        {
            if (entry.Result is not null) return Results.Ok(State(entry));
            if (!entry.Verified) return Error(StatusCodes.Status409Conflict, "verification_required", "Verify with Telegram before opening the case.");
            var roll = RandomNumberGenerator.GetInt32(Prizes.Sum(p => p.Weight));
            var prize = Prizes.First(p => (roll -= p.Weight) < 0);
            entry.Result = new Receipt(prize.Kind, prize.Amount, null, null);
            return Results.Ok(State(entry));
        }));

        api.MapPost("/winter-case/claim", (HttpContext context, ClaimRequest request) => Locked(context, entry =>
        {
            if (entry.Result is null) return Error(StatusCodes.Status409Conflict, "no_prize", "Open the case before claiming a prize.");
            if (entry.Result.ClaimedAt is not null) return Results.Ok(State(entry));
            var length = (request.Body ?? "").Trim().Length;
            if (length is < MinBody or > MaxBody) return Error(StatusCodes.Status400BadRequest, "invalid_body", $"The review must be {MinBody} to {MaxBody} characters long.");
            if (request.Rating is < 1 or > 5) return Error(StatusCodes.Status400BadRequest, "invalid_rating", "The rating must be 1 to 5.");
            entry.Review = request;
            var key = string.Join('-', Enumerable.Range(0, 4).Select(_ => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4)));
            entry.Result = entry.Result with { ClaimedAt = DateTimeOffset.UtcNow, GiftKey = key };
            return Results.Ok(State(entry));
        }));
    }

    private static IResult Locked(HttpContext context, Func<Entry, IResult> action)
    {
        var id = context.Request.Headers["X-Device-Key-Id"].FirstOrDefault() is { Length: > 0 } key
            ? "key:" + key : "ip:" + context.Connection.RemoteIpAddress;
        lock (Entries)
        {
            if (!Entries.TryGetValue(id, out var entry)) Entries[id] = entry = new Entry();
            return action(entry);
        }
    }

    // Until verified the caller has no identity; after sign-in it is a guest, as the stand-in has
    // no licence account to link.
    private static object State(Entry entry) => new
    {
        campaign = new { caseEnabled = true },
        identity = entry.Verified ? new { kind = "guest" } : null,
        result = entry.Result,
        canSpin = entry.Verified && entry.Result is null,
        canClaim = entry.Result is { ClaimedAt: null },
        prizes = Prizes
    };

    private static IResult Error(int status, string code, string message) => Results.Json(new { error = message, code }, statusCode: status);

    private sealed record Prize(string Kind, int Amount, int Weight);
    private sealed record Receipt(string Kind, int Amount, DateTimeOffset? ClaimedAt, string? GiftKey);
    internal sealed record ClaimRequest(string? Body, int Rating, bool PublishReview);

    private sealed class Entry
    {
        public string? PairingCode;
        public bool Verified;
        public Receipt? Result;
        public ClaimRequest? Review;
    }
}
