namespace PubgRecoilController.Services;

/// <summary>
/// Reports each warning threshold at most once per identity and per access period.
/// </summary>
public sealed class AccessExpiryTracker
{
    public static readonly int[] Thresholds = { 10_800, 7_200, 3_600, 1_800, 300, 60, 10 };
    private readonly HashSet<int> _shown = new();
    private string? _identity;
    private long? _previous;

    public int? Observe(string? identity, long seconds)
    {
        if (_identity != identity)
        {
            _identity = identity;
            _shown.Clear();
            _previous = null;
        }

        // A larger forward jump is treated as a fresh purchased/renewed period.
        if (_previous is { } previous && seconds > previous + 30) _shown.Clear();
        _previous = seconds;

        // Expiry is reported as 0 only once. A countdown of up to 30 seconds upward does not
        // reset.
        if (seconds <= 0)
        {
            return _shown.Add(0) ? 0 : null;
        }

        int? result = null;
        foreach (int threshold in Thresholds)
        {
            // Going from 4000 to 1700 marks both 3600 and 1800 but returns only 1800, and 3600 is
            // never reported later.
            if (seconds <= threshold && _shown.Add(threshold))
            {
                // The array is descending, so the final qualifying value is the
                // nearest threshold.
                result = threshold;
            }
        }
        return result;
    }

    public void Reset()
    {
        _identity = null;
        _previous = null;
        _shown.Clear();
    }
}
