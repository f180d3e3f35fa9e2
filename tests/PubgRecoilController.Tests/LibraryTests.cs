/*
 * Checks that ChannelMeter scales BarHeight by BarMaximum without capping levels above 1, and
 * raises PropertyChanged for BarHeight when Level changes.
 */
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

public class LibraryTests
{
    [Fact]
    public void ChannelMeterBarFollowsTheLevelUnclamped()
    {
        var meter = new ChannelMeter("Left");
        var raised = new List<string?>();
        meter.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        meter.Level = 1.5;
        Assert.Equal(1.5 * ChannelMeter.BarMaximum, meter.BarHeight);
        Assert.Contains(nameof(ChannelMeter.BarHeight), raised);
    }
}
