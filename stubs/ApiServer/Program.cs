// Stand-in for the program's HTTP API: a local, in-memory minimal API for trying the program.
// It grants no licence: keys, promo codes and session restores are always refused, and every
// route that needs a licence session answers 401. Start it in maintenance with
// --Maintenance:Message "text" [--Maintenance:EndsAt 2026-12-31T20:00:00Z] [--Maintenance:RetryAfterSeconds 20].
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var maintenance = builder.Configuration.GetSection("Maintenance");

// In maintenance every route answers 503 with the notice the program shows.
app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(maintenance["Message"]))
    {
        await next();
        return;
    }

    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
    await context.Response.WriteAsJsonAsync(new
    {
        error = maintenance["Message"],
        code = "maintenance",
        maintenance = new
        {
            message = maintenance["Message"],
            endsAt = DateTimeOffset.TryParse(maintenance["EndsAt"], out var endsAt) ? endsAt : (DateTimeOffset?)null,
            retryAfterSeconds = int.TryParse(maintenance["RetryAfterSeconds"], out var retry) ? retry : (int?)null
        }
    });
});

var api = app.MapGroup("/api");
api.MapGet("/status", () => Results.Ok(new { status = "ok", time = DateTimeOffset.UtcNow }));

foreach (var route in new[] { "/license/activate", "/license/promo", "/license/restore" })
    api.MapPost(route, () => Error(StatusCodes.Status403Forbidden, "license_refused",
        "This local stand-in server grants no licence: every key and promo code is refused."));

// Routes that need a licence session; the stand-in never grants one.
(string Method, string Route)[] sessionRoutes =
[
    ("GET", "/license/session"), ("DELETE", "/license/session"), ("GET", "/license/devices"),
    ("DELETE", "/license/devices/{id}"), ("POST", "/license/cabinet-link"), ("POST", "/license/renewal-link"),
    ("POST", "/license/telegram/code"), ("GET", "/license/telegram"),
    ("GET", "/review"), ("POST", "/review"), ("POST", "/review/postpone"),
    ("GET", "/support/tickets"), ("POST", "/support/tickets"), ("POST", "/support/tickets/{id}/replies"),
    ("GET", "/support/images/{**path}"), ("GET", "/awards"), ("GET", "/awards/images/{**path}"),
    ("GET", "/map/calibrations"), ("POST", "/map/calibrations"), ("POST", "/map/measure"),
    ("DELETE", "/map/calibrations/{slug}"), ("DELETE", "/map/calibrations/{slug}/{zoom}")
];
foreach (var (method, route) in sessionRoutes)
    api.MapMethods(route, [method], () => Error(StatusCodes.Status401Unauthorized, "session_required", "No licence session."));
api.MapWinterCase();

SecretRooms.Map(api, app.Environment.ContentRootPath);

app.Run();

static IResult Error(int status, string code, string message) => Results.Json(new { error = message, code }, statusCode: status);
