namespace DvergrAstrolabe
{
    /// <summary>Watches the sun state frame by frame and times each daylight and night in real seconds, from the sunrise or sunset that began it.</summary>
    internal sealed class SegmentLog
    {
        /// <summary>A sunrise (SunUp) or sunset, with how long the segment it ended ran against its schedule.</summary>
        public struct Crossing
        {
            public bool SunUp;
            /// <summary>Whether the segment that ended began at a crossing this log saw; RanSeconds is 0 otherwise.</summary>
            public bool Measured;
            public double RanSeconds;
            public double ScheduledSeconds;
            public int Day;
        }

        private bool? _sunUp;
        private float? _segmentStart;

        /// <summary>The next frame only records the state, and the crossing after it is not measured.</summary>
        public void Forget()
        {
            _sunUp = null;
            _segmentStart = null;
        }

        /// <summary>True on the frame where the sun state differs from the previous frame's.</summary>
        public bool Observe(CycleSolution solution, double gameSeconds, float realtime, out Crossing crossing)
        {
            bool sunUp = solution.IsSunUp(solution.RawFraction(gameSeconds));
            bool crossed = _sunUp.HasValue && _sunUp.Value != sunUp;
            _sunUp = sunUp;
            crossing = default;
            if (!crossed)
            {
                return false;
            }

            crossing.SunUp = sunUp;
            crossing.Day = solution.DayAt(gameSeconds);
            // A sunrise ends a night, a sunset a daylight.
            crossing.ScheduledSeconds = (sunUp ? solution.NightMinutes : solution.DaytimeMinutes) * 60.0;
            crossing.Measured = _segmentStart.HasValue;
            crossing.RanSeconds = _segmentStart.HasValue ? realtime - _segmentStart.Value : 0d;
            _segmentStart = realtime;
            return true;
        }
    }
}
