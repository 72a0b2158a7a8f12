/*
 * Expects a FrameBucket to drop a 0 s and a 31 s sample from its statistics yet keep the 50 ms
 * hitch as the last of 10 timeline points.
 */
using BelmeNia;
using Xunit;

public class FrameBucketTests
{
    [Fact]
    public void StatsDropBogusFramesAndTimelineKeepsHitches()
    {
        var b = new FrameBucket();
        b.Reset();
        b.Sample(0f);
        b.Sample(31f);
        for (int i = 0; i < 99; i++) b.Sample(0.010f);
        b.Sample(0.050f);
        var ps = b.Compute("Inside", 10);
        Assert.Equal(100, ps.Frames);
        // 99 × 10 ms + 50 ms = 1.04 s over 100 frames.
        Assert.Equal(100 / 1.04f, ps.AvgFps, 2);
        Assert.Equal(20f, ps.Low1Fps, 2);
        Assert.Equal(20f, ps.MinFps, 2);
        Assert.Equal(1, ps.Over33Ms);
        Assert.Equal(10, ps.TimelineMs.Length);
        Assert.Equal(50f, ps.TimelineMs[9], 2);
        Assert.Equal(10f, ps.TimelineMs[0], 2);
        Assert.Empty(new FrameBucket().Compute("Empty").TimelineMs);
    }
}
