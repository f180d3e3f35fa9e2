/*
 * Exercises DiagnosticImageStore in a fresh temp folder with an injected free-space probe: a write
 * into a run folder plus a latest copy, refusal of bad input, pausing on low space, and pruning of
 * old runs.
 */
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class DiagnosticImageStoreTests
{
    /// <summary>
    /// Free-space probe that reports 10 GiB, enough that space never blocks these writes.
    /// </summary>
    private static readonly Func<long?> Plenty = () => 10L * 1024 * 1024 * 1024;
    private readonly string _root = Directory.CreateTempSubdirectory("pubgrc-diag").FullName;

    /// <summary>
    /// Run folder names differ only in their seconds digits, so Run(1) sorts before Run(2) and
    /// Run(3).
    /// </summary>
    private string Run(int second) => Path.Combine(_root, $"20261214_1200{second:00}_000");

    [Fact]
    public void WritesTheRunAndLatestCopy()
    {
        var store = new DiagnosticImageStore(_root, Plenty);
        Assert.True(store.Write(Run(1), "frame.png", [1, 2, 3]));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(Run(1), "frame.png")));
        Assert.True(File.Exists(Path.Combine(_root, "latest", "frame.png")));
    }

    [Fact]
    public void RejectsBadNamesSizesAndRunFolders()
    {
        var store = new DiagnosticImageStore(_root, Plenty, maximumRunBytes: 4);
        Assert.False(store.Write(Run(1), "../escape.png", [1]));
        Assert.False(store.Write(Run(1), "frame.jpg", [1]));
        Assert.False(store.Write(Run(1), "frame.png", []));
        Assert.False(store.Write(Path.Combine(_root, "not-a-run"), "frame.png", [1]));
        // Five bytes exceed maximumRunBytes of 4, so the write is refused.
        Assert.False(store.Write(Run(1), "frame.png", [1, 2, 3, 4, 5]));
    }

    [Fact]
    public void PausesWhenSpaceIsLow()
    {
        // Exactly MinimumFreeBytes free already counts as low.
        var store = new DiagnosticImageStore(_root, () => DiagnosticImageStore.MinimumFreeBytes);
        Assert.False(store.Write(Run(1), "frame.png", [1]));
        Assert.True(store.StoragePaused);
    }

    [Fact]
    public void PrunesOldestRunsPastTheLimits()
    {
        var store = new DiagnosticImageStore(_root, Plenty, retainedRuns: 2);
        for (var second = 1; second <= 3; second++) Assert.True(store.Write(Run(second), "frame.png", [1]));
        Assert.False(Directory.Exists(Run(1)));
        Assert.True(Directory.Exists(Run(2)) && Directory.Exists(Run(3)));
    }
}
