using System;
using System.Globalization;
using System.Text;

namespace DvergrAstrolabe
{
    /// <summary>Which of cycle, daytime and night length wins when the three disagree.</summary>
    public enum LengthRule
    {
        FitToCycle,
        DaytimePlusNight,
        CycleMinusNight,
        CycleMinusDaytime,
    }

    /// <summary>What ProductionScale is a multiple of. RealTime = how much work per real minute; GameDays = how many vanilla days of work a game day holds.</summary>
    public enum ProductionBasis
    {
        RealTime,
        GameDays,
    }

    /// <summary>What the sea's clock follows. Vanilla = real-time speed whatever the clock rate; FollowClock = the game clock, as an unmodded game would.</summary>
    public enum WaveSpeed
    {
        Vanilla,
        FollowClock,
    }

    /// <summary>Everything the config can express.</summary>
    public struct CycleInputs
    {
        public double CycleMinutes;
        public double DaytimeMinutes;
        public double NightMinutes;
        public LengthRule Rule;
        public double ProductionScale;
        public ProductionBasis Basis;

        /// <summary>
        /// 21 + 9 = 30 minutes at 1x gives an 1800-second day and share 0.7, which puts the knees
        /// at 0.15/0.85.
        /// </summary>
        public static CycleInputs Vanilla => new CycleInputs
        {
            CycleMinutes = 30,
            DaytimeMinutes = 21,
            NightMinutes = 9,
            Rule = LengthRule.FitToCycle,
            ProductionScale = 1,
            Basis = ProductionBasis.RealTime,
        };
    }

    /// <summary>What the config solves to: lengths, daylight share, day length, clock rate and sun band. Only CycleMath.Solve builds one.</summary>
    public sealed class CycleSolution
    {
        /// <summary>The knees Rescale uses; the game's own float constants when the band is the vanilla one.</summary>
        private readonly float _sunrise;
        private readonly float _sunset;
        private readonly float _band;
        private readonly float _tail;
        internal CycleSolution(CycleInputs inputs, double cycle, double daytime, double night, bool adjusted, string note, double share, double requestedRate,
            long dayLength, double clockRate, double sunrise, double sunset)
        {
            Inputs = inputs;
            CycleMinutes = cycle;
            DaytimeMinutes = daytime;
            NightMinutes = night;
            LengthsAdjusted = adjusted;
            LengthNote = note;
            DaylightShare = share;
            RequestedRate = requestedRate;
            DayLengthSeconds = dayLength;
            ClockRate = clockRate;
            SunriseFraction = sunrise;
            SunsetFraction = sunset;
            // The vanilla band uses the exact float literals so Rescale matches the game's float
            // arithmetic; a conversion from double could differ in the last bit.
            if (IsVanillaBand)
            {
                _sunrise = 0.15f; _sunset = 0.85f; _band = 0.7f; _tail = 0.15f;
            }
            else
            {
                _sunrise = (float)sunrise;
                _sunset = (float)sunset;
                _band = (float)(sunset - sunrise);
                _tail = (float)(1.0 - sunset);
            }
        }

        public CycleInputs Inputs { get; }

        // Lengths as solved; equal to the inputs unless they disagreed (LengthsAdjusted) or a segment was raised to the shortest allowed.

        public double CycleMinutes { get; }

        public double DaytimeMinutes { get; }

        public double NightMinutes { get; }

        /// <summary>Whether the LengthRule had to change a typed length; Cycle.Apply warns about it.</summary>
        public bool LengthsAdjusted { get; }

        public string LengthNote { get; }

        // The derived chain.

        /// <summary>Daytime as a share of the cycle, 0.7 in vanilla.</summary>
        public double DaylightShare { get; }

        /// <summary>The clock rate the config asks for before day-length rounding: ProductionScale by RealTime, ProductionScale x 1800 / (60 x cycle) by GameDays.</summary>
        public double RequestedRate { get; }

        /// <summary>The day length handed to EnvMan, rounded to whole game-seconds.</summary>
        public long DayLengthSeconds { get; }

        /// <summary>The clock rate the engine advances with: DayLengthSeconds / (60 x cycle) exactly.</summary>
        public double ClockRate { get; }

        /// <summary>Raw day-fraction at which it is dawn: 0.5 - f/2.</summary>
        public double SunriseFraction { get; }

        /// <summary>Raw day-fraction at which it is dusk: 0.5 + f/2.</summary>
        public double SunsetFraction { get; }


        // Consequences, read by the log lines and the report.

        public double DaylightGameSeconds => DaylightShare * DayLengthSeconds;

        public double NightGameSeconds => DayLengthSeconds - DaylightGameSeconds;

        /// <summary>Production relative to vanilla per real minute: the clock rate.</summary>
        public double ProductionPerRealMinute => ClockRate;

        /// <summary>
        /// Example: L = 3600 -&gt; 2 vanilla days of growth per game day.
        /// </summary>
        public double ProductionPerGameDay => DayLengthSeconds / CycleMath.VanillaDayLengthSeconds;

        /// <summary>ProductionScale as realised after rounding the day length, on the configured basis.</summary>
        public double RealisedProductionScale => Inputs.Basis == ProductionBasis.RealTime ? ClockRate : ClockRate * CycleMinutes / CycleMath.VanillaCycleMinutes;

        /// <summary>The sun's pace by day in degrees per real minute: 180 / daytime, vanilla 8.57.</summary>
        public double SunDegreesPerMinuteByDay => 180.0 / DaytimeMinutes;

        /// <summary>And by night: 180 / night, vanilla 20.</summary>
        public double SunDegreesPerMinuteByNight => 180.0 / NightMinutes;

        /// <summary>Real minutes a vanilla day of work (1800 game-seconds) takes at the clock rate.</summary>
        public double VanillaDayOfWorkRealMinutes => (CycleMath.VanillaDayLengthSeconds / ClockRate) / 60.0;

        public double VanillaDayOfWorkGameDays => CycleMath.VanillaDayLengthSeconds / DayLengthSeconds;

        /// <summary>Whether sunrise and sunset are the game's own 0.15 and 0.85.</summary>
        public bool IsVanillaBand => Math.Abs(SunriseFraction - CycleMath.VanillaSunriseFraction) < 1e-9 && Math.Abs(SunsetFraction - CycleMath.VanillaSunsetFraction) < 1e-9;

        public bool IsVanilla => DayLengthSeconds == CycleMath.VanillaDayLengthSeconds && Math.Abs(ClockRate - 1) < 1e-12 && IsVanillaBand;

        /// <summary>EnvMan.RescaleDayFraction with this mod's knees: the daylight band maps to 0.25-0.75, the part before it to 0-0.25 and the part after it to 0.75-1.</summary>
        public float Rescale(float fraction)
        {
            // Knees can be 0.5 +- 0.5 x (daytime/cycle), never 0 or 1 because segments are at
            // least 0.25 min, so _sunrise and _tail stay positive.
            if (fraction >= _sunrise && fraction <= _sunset)
            {
                float mid = (fraction - _sunrise) / _band;
                return 0.25f + mid * 0.5f;
            }
            // Outside the band, below 0.5 means before sunrise and above it means after sunset.
            if (fraction < 0.5f)
            {
                // Example vanilla: 0.075 -> 0.075 / 0.15 x 0.25 = 0.125.
                return fraction / _sunrise * 0.25f;
            }
            float tail = (fraction - _sunset) / _tail;
            return 0.75f + tail * 0.25f;
        }

        /// <summary>The game-second at which the given day's sunrise falls: day x length + length x sunrise.</summary>
        public double MorningStartSeconds(long dayLengthSeconds, int day)
        {
            // Example: day 2, L 1800, sunrise 0.15 -> 3600 + 270 = 3870.
            return (double)day * dayLengthSeconds + dayLengthSeconds * SunriseFraction;
        }

        /// <summary>Game-seconds to the raw day-fraction, kept within [0, 1).</summary>
        public double RawFraction(double gameSeconds)
        {
            // Same [0, 1) wrap as Cycle.Frac, here against the solved length.
            double f = (gameSeconds % DayLengthSeconds) / DayLengthSeconds;
            return f < 0 ? f + 1 : f;
        }

        /// <summary>Whether that fraction lies between sunrise and sunset.</summary>
        public bool IsSunUp(double rawFraction)
        {
            return rawFraction >= SunriseFraction && rawFraction < SunsetFraction;
        }

        /// <summary>The day counter: game-seconds over the day length, truncated.</summary>
        public int DayAt(double gameSeconds)
        {
            // This truncates toward zero rather than flooring; the cast overflows past int range
            // on very long clocks.
            return (int)(gameSeconds / DayLengthSeconds);
        }

        /// <summary>One line: what the settings solve to.</summary>
        public string Summary()
        {
            return $"cycle {F(CycleMinutes)} real min = daytime {F(DaytimeMinutes)} + night {F(NightMinutes)}; day length {DayLengthSeconds} game-s, clock {F(ClockRate, "0.####")}x, sunrise/sunset at raw {F(SunriseFraction, "0.####")}/{F(SunsetFraction, "0.####")}; production {F(ProductionPerRealMinute, "0.###")}x per real minute, {F(ProductionPerGameDay, "0.###")}x per game day";
        }

        /// <summary>The full chain with every value this run uses, step by step: settings, lengths, share, rate, day length, clock, band, and what follows from them.</summary>
        public string Breakdown(string heading)
        {
            CycleInputs inputs = Inputs;
            StringBuilder b = new StringBuilder();
            b.Append(heading).Append('\n');
            b.Append($"  settings   : CycleMinutes = {F(inputs.CycleMinutes)}, DaytimeMinutes = {F(inputs.DaytimeMinutes)}, NightMinutes = {F(inputs.NightMinutes)}, LengthRule = {inputs.Rule}, ProductionScale = {F(inputs.ProductionScale)}, ProductionBasis = {inputs.Basis}\n");
            b.Append("  1 lengths  : " + LengthNote + " -> cycle " + F(CycleMinutes) + " real min = daytime " + F(DaytimeMinutes) + " + night " + F(NightMinutes) + "\n");
            b.Append("  2 share    : daylight share f = daytime / cycle = " + F(DaytimeMinutes) + " / " + F(CycleMinutes) + " = " + F(DaylightShare, "0.####")
                + " (vanilla 0.7)\n");
            if (inputs.Basis == ProductionBasis.RealTime)
            {
                b.Append("  3 rate     : ProductionBasis RealTime: requested clock rate R0 = ProductionScale = " + F(RequestedRate, "0.####") + " game-seconds per real second (vanilla 1)\n");
            }
            else
            {
                b.Append("  3 rate     : ProductionBasis GameDays: requested clock rate R0 = ProductionScale x 1800 / (60 x cycle) = " + F(inputs.ProductionScale) + " x 1800 / " + F(60.0 * CycleMinutes)
                    + " = " + F(RequestedRate, "0.####") + " game-seconds per real second (vanilla 1)\n");
            }
            b.Append($"  4 day      : day length L = round(R0 x 60 x cycle) = round({F(RequestedRate, "0.####")} x 60 x {F(CycleMinutes)}) = {DayLengthSeconds} game-seconds (vanilla 1800) -> EnvMan.m_dayLengthSec on every machine\n");
            b.Append($"  5 clock    : exact clock rate R = L / (60 x cycle) = {DayLengthSeconds} / {F(60.0 * CycleMinutes)} = {F(ClockRate, "0.######")} game-seconds per real second -> ZNet.UpdateNetTime adds dt x R on every machine\n");
            b.Append("  6 band     : sunrise at raw day-fraction 0.5 - f/2 = " + F(SunriseFraction, "0.####") + ", sunset at 0.5 + f/2 = " + F(SunsetFraction, "0.####")
                + " (vanilla " + F(CycleMath.VanillaSunriseFraction) + " / " + F(CycleMath.VanillaSunsetFraction) + ") -> EnvMan.RescaleDayFraction, GetMorningStartSec and SkipToMorning on every machine\n");
            b.Append($"  check      : daylight = f x L = {F(DaylightGameSeconds)} game-s, at R that is {F(DaylightGameSeconds / ClockRate / 60.0)} real min; night = {F(NightGameSeconds)} game-s = {F(NightGameSeconds / ClockRate / 60.0)} real min; full day = {DayLengthSeconds} game-s = {F(DayLengthSeconds / ClockRate / 60.0)} real min\n");
            b.Append("  production : " + F(ProductionPerRealMinute, "0.###") + "x vanilla per real minute (= R; a vanilla day of work, " + F(CycleMath.VanillaDayLengthSeconds) + " game-s, takes " + F(VanillaDayOfWorkRealMinutes) + " real min); " + F(ProductionPerGameDay, "0.###")
                + "x vanilla per game day (= L / 1800; one game day holds " + F(ProductionPerGameDay, "0.###") + " vanilla days of growth); realised ProductionScale " + F(RealisedProductionScale, "0.####") + " (requested " + F(inputs.ProductionScale) + ")\n");
            b.Append("  sun        : " + F(SunDegreesPerMinuteByDay, "0.##") + " degrees per real minute by day (180 / daytime; vanilla 8.57"
                + "), " + F(SunDegreesPerMinuteByNight, "0.##") + " by night (180 / night; vanilla 20); the sun's pace depends on the lengths only, never on ProductionScale");
            return b.ToString();
        }

        internal static string F(double value, string format = "0.##")
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The pure math: config values in, a CycleSolution out.</summary>
    public static class CycleMath
    {
        /// <summary>EnvMan.m_dayLengthSec.</summary>
        public const double VanillaDayLengthSeconds = 1800;

        public const double VanillaCycleMinutes = 30;

        public const double VanillaDaytimeMinutes = 21;

        public const double VanillaNightMinutes = 9;

        /// <summary>Where EnvMan.RescaleDayFraction's daylight band begins and ends in vanilla.</summary>
        public const double VanillaSunriseFraction = 0.15;

        public const double VanillaSunsetFraction = 0.85;

        /// <summary>Shortest daytime or night, in minutes.</summary>
        public const double MinSegmentMinutes = 0.25;

        /// <summary>Longest cycle: a real day.</summary>
        public const double MaxCycleMinutes = 24 * 60.0;

        public const double MinProductionScale = 0.01;

        public const double MaxProductionScale = 100;

        /// <summary>Shortest day length handed to EnvMan: every rounded length is floored here.</summary>
        public const long MinDayLengthSeconds = 10;

        /// <summary>Solves the config: the lengths by LengthRule, then share, rate, day length, clock rate and sun band.</summary>
        public static CycleSolution Solve(CycleInputs inputs)
        {
            // The cycle may be as short as 0.5 min, the two segments as short as 0.25 min each.
            double cycle = Sane(inputs.CycleMinutes, VanillaCycleMinutes, 0.5, MaxCycleMinutes);
            double daytime = Sane(inputs.DaytimeMinutes, VanillaDaytimeMinutes, MinSegmentMinutes, MaxCycleMinutes);
            double night = Sane(inputs.NightMinutes, VanillaNightMinutes, MinSegmentMinutes, MaxCycleMinutes);
            double scale = Sane(inputs.ProductionScale, 1, MinProductionScale, MaxProductionScale);

            (double cycleOut, double daytimeOut, double nightOut, bool adjusted, string note) = inputs.Rule switch
            {
                LengthRule.DaytimePlusNight => WrittenLengths(daytime, night, cycle, out _),
                LengthRule.CycleMinusNight => CycleWithFixedNight(cycle, daytime, night, out _),
                LengthRule.CycleMinusDaytime => CycleWithFixedDaytime(cycle, daytime, night, out _),
                _ => FittedLengths(cycle, daytime, night, out _),
            };

            // cycleOut is at least 0.5 after every rule, so the division is safe; share lies
            // strictly between 0 and 1.
            double share = daytimeOut / cycleOut;

            // RealTime: the clock rate is ProductionScale; GameDays: ProductionScale vanilla days of work per game day.
            double requestedRate = inputs.Basis == ProductionBasis.RealTime ? scale : scale * CycleMath.VanillaDayLengthSeconds / (60.0 * cycleOut);

            // The day length is rounded to whole game-seconds and the clock rate follows from it exactly.
            long dayLength = (long)Math.Round(requestedRate * 60.0 * cycleOut, MidpointRounding.AwayFromZero);
            if (dayLength < MinDayLengthSeconds)
            {
                dayLength = MinDayLengthSeconds;
            }
            // Recomputed from the rounded length, so clock x real seconds covers exactly one day
            // per cycle.
            double clockRate = dayLength / (60.0 * cycleOut);

            // The band is centred on noon at 0.5; vanilla share 0.7 gives 0.15/0.85.
            double sunrise = 0.5 - share / 2.0;
            double sunset = 0.5 + share / 2.0;

            return new CycleSolution(inputs, cycleOut, daytimeOut, nightOut, adjusted, note, share, requestedRate, dayLength, clockRate, sunrise, sunset);
        }

        private static bool Differ(double a, double b)
        {
            // A tolerance of 1e-6 minutes, so typed values that sum to the cycle apart from float
            // noise do not count as a disagreement.
            return Math.Abs(a - b) > 1e-6;
        }

        /// <summary>The value clamped to [min, max], or the fallback when it is not a number.</summary>
        private static double Sane(double value, double fallback, double min, double max)
        {
            // NaN would pass through Math.Max/Min unchanged and infinity would clamp to a bound,
            // so both fall back instead.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return fallback;
            }
            return Math.Max(min, Math.Min(max, value));
        }

        private static string F(double value, string format = "0.##")
        {
            return CycleSolution.F(value, format);
        }

        private static (double, double, double, bool, string) WrittenLengths(double daytime, double night, double cycle, out string why)
        {
            double sum = daytime + night;
            bool differ = Differ(sum, cycle);
            why = "DaytimePlusNight: cycle = daytime + night = " + F(daytime) + " + " + F(night) + " = " + F(sum)
                + (differ ? "; CycleMinutes (" + F(cycle) + ") ignored" : "; CycleMinutes agrees");
            // Under this rule CycleMinutes is ignored; the sum can reach 2880 minutes, past
            // MaxCycleMinutes.
            return (sum, daytime, night, differ, why);
        }

        private static (double, double, double, bool, string) CycleWithFixedNight(double cycle, double typedDaytime, double night, out string why)
        {
            double daytime = cycle - night;
            // Night alone can exceed the cycle; the cycle then grows so daytime keeps its minimum.
            if (daytime < MinSegmentMinutes)
            {
                daytime = MinSegmentMinutes;
                why = "CycleMinusNight: cycle - night = " + F(cycle) + " - " + F(night) + " leaves less than " + F(MinSegmentMinutes) + " min of daytime, so daytime = " + F(daytime) + " and the cycle stretches to " + F(daytime + night);
                return (daytime + night, daytime, night, true, why);
            }
            bool differ = Differ(daytime, typedDaytime);
            why = "CycleMinusNight: daytime = cycle - night = " + F(cycle) + " - " + F(night) + " = " + F(daytime)
                + (differ ? "; DaytimeMinutes (" + F(typedDaytime) + ") ignored" : "; DaytimeMinutes agrees");
            return (cycle, daytime, night, differ, why);
        }

        private static (double, double, double, bool, string) CycleWithFixedDaytime(double cycle, double daytime, double typedNight, out string why)
        {
            double night = cycle - daytime;
            if (night < MinSegmentMinutes)
            {
                night = MinSegmentMinutes;
                why = "CycleMinusDaytime: cycle - daytime = " + F(cycle) + " - " + F(daytime) + " leaves less than " + F(MinSegmentMinutes) + " min of night, so night = " + F(night) + " and the cycle stretches to " + F(daytime + night);
                return (daytime + night, daytime, night, true, why);
            }
            bool differ = Differ(night, typedNight);
            why = "CycleMinusDaytime: night = cycle - daytime = " + F(cycle) + " - " + F(daytime) + " = " + F(night)
                + (differ ? "; NightMinutes (" + F(typedNight) + ") ignored" : "; NightMinutes agrees");
            return (cycle, daytime, night, differ, why);
        }

        private static (double, double, double, bool, string) FittedLengths(double cycle, double daytime, double night, out string why)
        {
            double typed = daytime + night;
            bool differ = Differ(typed, cycle);
            // Both typed segments are at least 0.25, so typed is never zero. Example 30 with 14 +
            // 6 -> ratio 1.5, daytime 21, night 9.
            double ratio = cycle / typed;
            double daytimeOut = cycle * daytime / typed;
            // Night is computed by subtraction, so daytime + night equals the cycle exactly.
            double nightOut = cycle - daytimeOut;
            why = differ
                ? "FitToCycle: daytime + night as typed = " + F(daytime) + " + " + F(night) + " = " + F(typed) + ", not " + F(cycle) + ", so both scale by " + F(cycle) + " / " + F(typed) + " = " + F(ratio, "0.####")
                    + ": daytime = " + F(daytime) + " x " + F(ratio, "0.####") + " = " + F(daytimeOut) + ", night = " + F(night) + " x " + F(ratio, "0.####") + " = " + F(nightOut)
                : "FitToCycle: daytime + night as typed = " + F(daytime) + " + " + F(night) + " = " + F(cycle) + " = CycleMinutes, nothing to adjust";
            return (cycle, daytimeOut, nightOut, differ, why);
        }
    }
}
