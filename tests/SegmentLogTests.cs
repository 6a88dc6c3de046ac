/*
 * Vanilla sunrise falls at 270 game-seconds and sunset at 1530. These tests check which readings
 * count as crossings and how each crossing is timed.
 */
using DvergrAstrolabe;

public class SegmentLogTests
{
    private readonly CycleSolution _vanilla = CycleMath.Solve(CycleInputs.Vanilla);
    private readonly SegmentLog _log = new SegmentLog();

    [Fact]
    public void TheFirstCrossingOnlyStartsTheClockAndTheNextIsTimed()
    {
        Assert.False(_log.Observe(_vanilla, 0, 0f, out _));
        Assert.False(_log.Observe(_vanilla, 100, 100f, out _));

        // A reading of 300 is past the 270 sunrise, but this is the first crossing, so there is
        // nothing to time it from.
        Assert.True(_log.Observe(_vanilla, 300, 300f, out SegmentLog.Crossing sunrise));
        Assert.True(sunrise.SunUp);
        Assert.False(sunrise.Measured);

        Assert.False(_log.Observe(_vanilla, 1000, 1000f, out _));
        // Daylight ran 1560 - 300 = 1260, its 21 scheduled minutes; the next sunrise, at 1800 +
        // 270, is crossed by 2100 after 540 seconds of night.
        Assert.True(_log.Observe(_vanilla, 1560, 1560f, out SegmentLog.Crossing sunset));
        Assert.Equal((false, true, 1260d, 1260d, 0), (sunset.SunUp, sunset.Measured, sunset.RanSeconds, sunset.ScheduledSeconds, sunset.Day));

        Assert.True(_log.Observe(_vanilla, 2100, 2100f, out SegmentLog.Crossing next));
        Assert.Equal((true, 540d, 540d, 1), (next.SunUp, next.RanSeconds, next.ScheduledSeconds, next.Day));
    }

    [Fact]
    public void ForgetDropsTheStateAndTheTiming()
    {
        _log.Observe(_vanilla, 0, 0f, out _);
        _log.Observe(_vanilla, 300, 300f, out _);
        _log.Forget();

        // After Forget, the reading of 1600 only records that it is night.
        Assert.False(_log.Observe(_vanilla, 1600, 1600f, out _));
        Assert.True(_log.Observe(_vanilla, 2100, 2100f, out SegmentLog.Crossing sunrise));
        Assert.False(sunrise.Measured);
    }
}
