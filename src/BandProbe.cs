using System;

namespace DvergrAstrolabe
{
    // Finds where the game's rescaled day crosses sunrise (0.25) and sunset (0.75) by
    // sampling the rescale function over one raw day, so the self-check can compare the
    // game's actual sunrise and sunset with what the mod set.
    public static class BandProbe
    {
        /// <summary>
        /// These marks are the game's own fractions for sunrise and sunset on the rescaled day, not
        /// the mod's raw positions.
        /// </summary>
        public const float DayBeginsAt = 0.25f;
        public const float DayEndsAt = 0.75f;

        public const int MinSteps = 100;
        public const int MaxSteps = 10000;
        public const int DefaultSteps = 1000;

        /// <summary>
        /// Tolerance lets a sample that lands a hair off a mark still count as having reached it.
        /// Slack lets float noise through the monotonic check without declaring failure.
        /// </summary>
        private const float Tolerance = 1.0e-5f;
        private const float Slack = 1.0e-6f;

        // Walks the raw day fraction t from 0.0 to 1.0 in equal steps. The first t whose
        // rescaled value reaches the 0.25 mark is sunrise; the last t still at or under the
        // 0.75 mark is sunset. Fails on a non-finite or decreasing rescale.
        public static bool Find(Func<float, float> rescale, int steps,
            out double sunriseFraction, out double sunsetFraction, out string failure)
        {
            sunriseFraction = 0d;
            sunsetFraction = 0d;
            failure = null;

            // steps is clamped to 100..10000, whatever the config holds, so the resolution is
            // between 1/100 and 1/10000 of a day.
            steps = Math.Max(MinSteps, Math.Min(MaxSteps, steps));

            int firstOver = -1;
            int lastUnder = -1;
            // Starting at negative infinity means the first sample can never fail the monotonic
            // check.
            float previous = float.NegativeInfinity;

            // The loop runs from 0 to steps inclusive, so it takes steps + 1 samples and t reaches
            // exactly 1.0.
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;

                float value = rescale(t);

                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    failure = $"RescaleDayFraction({t:0.###}) returned {value}";
                    return false;
                }

                if (value < previous - Slack)
                {
                    failure = $"RescaleDayFraction is not monotonic ({previous:0.####} at " +
                              $"raw {(double)(i - 1) / steps:0.###}, then {value:0.####} " +
                              $"at raw {t:0.###})";
                    return false;
                }

                previous = value;

                // Once firstOver is set it never changes. Because the values only rise, it marks
                // the first sample at or past sunrise.
                if (firstOver < 0 && value >= DayBeginsAt - Tolerance) firstOver = i;
                // lastUnder keeps moving forward while values stay at or under 0.75, which leaves
                // it on the last such sample. Example: with steps 1000 and sunset at raw 0.85,
                // lastUnder is 850.
                if (value <= DayEndsAt + Tolerance) lastUnder = i;
            }

            if (firstOver < 0)
            {
                failure = "RescaleDayFraction never reaches 0.25, so the game would never count day";
                return false;
            }

            if (lastUnder < 0)
            {
                failure = "RescaleDayFraction starts above 0.75, so the game would never count day";
                return false;
            }

            sunriseFraction = (double)firstOver / steps;
            sunsetFraction = (double)lastUnder / steps;

            // With the vanilla positions, sunrise is 0.15 and sunset is 0.85, so the daylight
            // share is 0.70.
            if (sunsetFraction <= sunriseFraction)
            {
                failure = $"no daylight: sunset (raw {sunsetFraction:0.###}) is not after " +
                          $"sunrise (raw {sunriseFraction:0.###})";
                return false;
            }

            // The span can be at most 1.0, and that only happens when sunrise is at 0 and sunset
            // at 1.
            if (sunsetFraction - sunriseFraction >= 1d)
            {
                failure = "no night: daylight spans the whole day";
                return false;
            }

            return true;
        }
    }
}
