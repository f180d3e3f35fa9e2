namespace PubgRecoilController.Services;

/// <summary>
/// Local time corrected by the offset last seen in a server's Date header, so expiry checks and
/// signed timestamps agree with the server even when the PC clock is off.
/// </summary>
public static class ServerClock
{
    private static long _offsetTicks;

    public static DateTimeOffset UtcNow => DateTimeOffset.UtcNow.AddTicks(Interlocked.Read(ref _offsetTicks));

    public static void Observe(DateTimeOffset serverTime, DateTimeOffset localUtcNow) =>
        Interlocked.Exchange(ref _offsetTicks, (serverTime - localUtcNow).Ticks);
}
