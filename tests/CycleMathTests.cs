/*
 * Solves small cycles and compares the results with numbers worked by hand: how disagreeing
 * lengths are reconciled and floored, and how they become a day length, clock rate, visual
 * day-fraction and sunrise time.
 */
using DvergrAstrolabe;

public class CycleMathTests
{
    private static CycleSolution Solve(double cycle, double daytime, double night, LengthRule rule = LengthRule.FitToCycle,
        double scale = 1, ProductionBasis basis = ProductionBasis.RealTime) =>
        CycleMath.Solve(new CycleInputs { CycleMinutes = cycle, DaytimeMinutes = daytime, NightMinutes = night, Rule = rule, ProductionScale = scale, Basis = basis });

    [Theory]
    [InlineData(LengthRule.FitToCycle, 60, 42, 18)]
    [InlineData(LengthRule.DaytimePlusNight, 30, 21, 9)]
    [InlineData(LengthRule.CycleMinusNight, 60, 51, 9)]
    [InlineData(LengthRule.CycleMinusDaytime, 60, 21, 39)]
    public void EachLengthRuleGivesWayWhenTheThreeLengthsDisagree(LengthRule rule, double cycle, double daytime, double night)
    {
        // Here 21 + 9 is 30, not 60. FitToCycle scales both lengths to 60 (42 and 18),
        // DaytimePlusNight takes a 30-minute cycle, CycleMinusNight gives 60 - 9 = 51, and
        // CycleMinusDaytime gives 60 - 21 = 39.
        CycleSolution s = Solve(60, 21, 9, rule);
        Assert.True(s.LengthsAdjusted);
        Assert.Equal((cycle, daytime, night), (s.CycleMinutes, s.DaytimeMinutes, s.NightMinutes));
        Assert.Equal(daytime / cycle, s.DaylightShare, 9);
    }

    [Theory]
    [InlineData(LengthRule.CycleMinusNight, 10, 5, 20, 0.25, 20)]
    [InlineData(LengthRule.CycleMinusDaytime, 10, 20, 5, 20, 0.25)]
    public void ASegmentThatWouldFallUnderAQuarterMinuteStretchesTheCycle(LengthRule rule, double cycle, double daytime, double night, double wantDaytime, double wantNight)
    {
        // On 10, 5, 20, daytime would be 10 - 20 = -10; it is raised to 0.25, so the cycle becomes
        // 0.25 + 20 = 20.25.
        CycleSolution s = Solve(cycle, daytime, night, rule);
        Assert.Equal((20.25, wantDaytime, wantNight), (s.CycleMinutes, s.DaytimeMinutes, s.NightMinutes));
        Assert.Contains("the cycle stretches to 20.25", s.LengthNote);
    }

    [Theory]
    [InlineData(ProductionBasis.RealTime, 3600, 1)]
    [InlineData(ProductionBasis.GameDays, 1800, 0.5)]
    public void TheBasisDecidesBetweenALongerDayAndASlowerClock(ProductionBasis basis, long dayLength, double clockRate)
    {
        // For a 60-minute cycle, RealTime gives a 3600 game-second day at rate 1, while GameDays
        // keeps 1800 and halves the clock, so the day still lasts an hour.
        CycleSolution s = Solve(60, 42, 18, basis: basis);
        Assert.Equal(dayLength, s.DayLengthSeconds);
        Assert.Equal(clockRate, s.ClockRate, 9);
        Assert.Equal(1, s.RealisedProductionScale, 9);
    }

    [Fact]
    public void NonFiniteInputFallsBackToVanilla()
    {
        CycleSolution s = Solve(double.NaN, double.PositiveInfinity, double.NegativeInfinity, scale: double.NaN);
        Assert.True(s.IsVanilla);
        Assert.Equal((30, 21, 9), (s.CycleMinutes, s.DaytimeMinutes, s.NightMinutes));
    }

    [Fact]
    public void TheDayLengthIsFlooredAtTenSecondsAndTheClockFollowsIt()
    {
        // The day would be 0.01 x 60 x 0.5 = 0.3 s, so it is floored to 10, and a rate of 10/30
        // spreads those 10 game-seconds over the cycle's 30 real seconds.
        CycleSolution s = Solve(0.5, 0.25, 0.25, scale: 0.01);
        Assert.Equal(CycleMath.MinDayLengthSeconds, s.DayLengthSeconds);
        Assert.Equal(10 / 30.0, s.ClockRate, 9);
    }

    [Theory]
    [InlineData(30, 21, 9, 0.5f, 0.5f)]
    [InlineData(60, 45, 15, 0.125f, 0.25f)]
    [InlineData(60, 45, 15, 0.0625f, 0.125f)]
    [InlineData(60, 45, 15, 0.9375f, 0.875f)]
    public void RescaleMapsTheDaylightBandOntoAQuarterToThreeQuarters(double cycle, double daytime, double night, float raw, float visual)
    {
        // With 45 of 60 minutes of daylight, sunrise falls at raw 7.5 / 60 = 0.125 and maps to
        // 0.25; each segment is stretched linearly, so raw 0.0625 gives 0.125.
        Assert.Equal(visual, Solve(cycle, daytime, night).Rescale(raw), 5);
    }

    [Fact]
    public void MorningStartIsTheDayPlusTheSunriseShareOfTheGivenLength()
    {
        // Sunrise comes half a night into the day: 4.5 / 30 = 0.15, so day 2 of 1800 s starts at
        // 3600 + 270 = 3870.
        Assert.Equal(3870, Solve(30, 21, 9).MorningStartSeconds(1800, 2), 6);
        Assert.Equal(2 * 3600 + 450, Solve(60, 45, 15).MorningStartSeconds(3600, 2), 6);
    }
}
