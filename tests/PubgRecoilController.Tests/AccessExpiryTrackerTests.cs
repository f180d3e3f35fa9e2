/*
 * Checks AccessExpiryTracker.Observe, which takes an identity and its remaining seconds and
 * returns the nearest threshold newly reached, or null, keeping a separate record for each
 * identity.
 */
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class AccessExpiryTrackerTests
{
    [Fact]
    public void ReportsEachThresholdOncePerIdentityAndPeriod()
    {
        var tracker = new AccessExpiryTracker();
        Assert.Equal(3_600, tracker.Observe("key", 3_500));
        Assert.Null(tracker.Observe("key", 3_400));
        // A drop past several thresholds returns only the nearest one.
        Assert.Equal(1_800, tracker.Observe("key", 1_700));
        // Another identity starts from scratch.
        Assert.Equal(3_600, tracker.Observe("other", 3_000));
    }

    [Fact]
    public void ForwardJumpStartsANewPeriodAndExpiryIsReportedOnce()
    {
        var tracker = new AccessExpiryTracker();
        Assert.Equal(60, tracker.Observe("key", 50));
        // Rising from 50 to 70 starts a new period and reports nothing, so 3000 then yields 3600.
        Assert.Null(tracker.Observe("key", 70));
        Assert.Equal(3_600, tracker.Observe("key", 3_000));
        Assert.Equal(0, tracker.Observe("key", 0));
        Assert.Null(tracker.Observe("key", -5));
    }
}
