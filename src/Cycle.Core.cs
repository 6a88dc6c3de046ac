using System;
using System.Reflection;
using HarmonyLib;

namespace DvergrAstrolabe
{
    /// <summary>
    /// Static hub between the Harmony patches and the pure CycleMath: it remembers the last solution, applies it to the engine, and detects another mod changing the day length or the day-fraction curve (each of them logged once).
    /// </summary>
    internal static class Cycle
    {
        public const float WatchIntervalSeconds = 5f;

        /// <summary>The last accepted solution; vanilla until the first Apply.</summary>
        public static CycleSolution Current { get; private set; } = CycleMath.Solve(CycleInputs.Vanilla);

        /// <summary>
        /// Resolved once; null on a game build without this overload, and SelfCheck reports that
        /// instead of sampling.
        /// </summary>
        private static readonly MethodInfo RescaleMethod = AccessTools.Method(typeof(EnvMan), "RescaleDayFraction", new Type[] { typeof(float) });
        /// <summary>
        /// One argument array reused for every sample, so a self-check of up to 10000 calls
        /// allocates no new arrays.
        /// </summary>
        private static readonly object[] InvokeArgs = new object[1];
        private static readonly SegmentLog Segments = new SegmentLog();

        /// <summary>
        /// Set once by Fail and never cleared, so a failure keeps the mod passive for the rest of
        /// the process.
        /// </summary>
        private static string? _failure;
        /// <summary>
        /// Captured from the first EnvMan ever written and never replaced, so later scenes restore
        /// and fall back to that value.
        /// </summary>
        private static long? _sceneDayLength;
        private static EnvMan? _writtenEnv;
        /// <summary>
        /// -1 so the first foreign value gets logged; afterwards only a new foreign value warns
        /// again, so two mods alternating the same pair of values can warn on every switch.
        /// </summary>
        private static long _foreignLogged = -1;
        /// <summary>
        /// Holds the last self-check error text so the same message is not repeated; a passing
        /// check resets it to null.
        /// </summary>
        private static string? _selfCheckLogged;
        private static float _watchTimer;
        private static bool _loggedFirstTick;

        /// <summary>A patch threw (or a needed member is missing); Astrolabe stays passive until restart.</summary>
        public static bool HasFailed => _failure != null;

        /// <summary>Whether the patches lead the engine right now: kill switch on and nothing broken.</summary>
        public static bool Active => _failure == null && AstrolabeConfig.Enabled != null && AstrolabeConfig.Enabled.Value;

        /// <summary>Which role this machine plays in the world, for the log lines.</summary>
        public static string Side
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    return "no world loaded";
                }
                if (!net.IsServer())
                {
                    return "client";
                }
                return net.IsDedicated() ? "dedicated server" : "host";
            }
        }

        public static CycleInputs ReadInputs()
        {
            return new CycleInputs
            {
                CycleMinutes = AstrolabeConfig.CycleMinutes.Value,
                DaytimeMinutes = AstrolabeConfig.DaytimeMinutes.Value,
                NightMinutes = AstrolabeConfig.NightMinutes.Value,
                Rule = AstrolabeConfig.Rule.Value,
                ProductionScale = AstrolabeConfig.ProductionScale.Value,
                Basis = AstrolabeConfig.Basis.Value,
            };
        }

        // ---- called by the patches -------------------------------------------------

        /// <summary>Solves the config, remembers the result, clears the segment history and hands the day length to EnvMan, logging the chain and any warnings.</summary>
        public static void Apply(string reason)
        {
            // The solution is stored even when inactive, so re-enabling has a solution ready and
            // Report describes the current settings.
            CycleSolution solution = CycleMath.Solve(ReadInputs());
            Current = solution;
            // The segment timings belong to the old schedule; keeping them would measure a sunrise
            // or sunset against the wrong lengths.
            Segments.Forget();

            EnvMan env = EnvMan.instance;
            if (!Active)
            {
                string why = HasFailed ? "a patch failed, see the error above" : "Enabled = false";
                Log.Always($"disabled ({reason}, {why}): vanilla on this machine - 1800-second day, 21 + 9 real minutes, 1x clock.");
                if (env != null)
                {
                    // While inactive, ApplyToEnvMan writes the scene's own day length, which
                    // undoes an earlier active write.
                    ApplyToEnvMan(env);
                }
                return;
            }

            Log.Always(solution.Breakdown($"cycle ({reason}, {Side}):"));

            if (solution.LengthsAdjusted)
            {
                Log.Warn($"the three lengths did not agree, so LengthRule = {solution.Inputs.Rule} adjusted them: {solution.LengthNote}. Type three values that add up, or pick the rule that keeps the ones you care about, to silence this.");
            }

            ZNet net = ZNet.instance;
            // Only the server warns, because on a server the unlocked config affects every
            // connected client.
            if (net != null && net.IsServer() && !AstrolabeConfig.LockConfiguration.Value)
            {
                Log.Warn("LockConfiguration = false: clients may run their own cycle settings, and a client whose values differ sees its clock corrected on every push and a different time of day than the server. Keep it on outside testing.");
            }

            // Above 10x, weather and wind visibly speed up, so this is reported even without
            // VerboseLogging.
            if (solution.ClockRate > 10)
            {
                Log.Always($"note: the clock runs at {F(solution.ClockRate)}x, so weather and wind change that many times as often per real minute as in vanilla (they live on the game clock), and so do the waves if WaveSpeed = FollowClock.");
            }

            if (env != null)
            {
                ApplyToEnvMan(env);
                // The knees are checked right after writing, so another mod's prefix on
                // RescaleDayFraction shows up at once.
                SelfCheck(env);
            }
            else
            {
                Log.Info("no world loaded yet: EnvMan gets the day length when it wakes up.");
            }
        }

        /// <summary>EnvMan.Awake (per scene load): the day length is led again here and the first tick is logged afresh.</summary>
        public static void OnEnvManAwake(EnvMan env)
        {
            // A new scene gets its own "clock live" line at its first tick.
            _loggedFirstTick = false;
            Segments.Forget();
            // The day length is written on every Awake, active or not, so the scene value is
            // captured before anything overrides it.
            ApplyToEnvMan(env);
            if (Active)
            {
                SelfCheck(env);
            }
        }

        /// <summary>Puts EnvMan.m_dayLengthSec back to what the scene had.</summary>
        public static void Restore()
        {
            EnvMan env = EnvMan.instance;
            // Does nothing when no scene length was ever captured; there is no value to put back.
            if (env != null && _sceneDayLength.HasValue)
            {
                env.m_dayLengthSec = _sceneDayLength.Value;
            }
        }

        /// <summary>Central catch for a patch, called from the patches' catch blocks: logged once, Astrolabe goes passive, the engine gets the scene's day length back.</summary>
        public static void Fail(string where, Exception ex)
        {
            // Only the first failure is recorded and logged; later ones would only repeat it.
            if (_failure != null)
            {
                return;
            }
            _failure = where + ": " + ex.GetType().Name + ": " + ex.Message;
            Log.Error($"{where} threw; Astrolabe goes passive until restart (vanilla day length, knees and clock on this machine): {ex}");
            try
            {
                // Restore touches the engine as well, so it is wrapped too; an exception thrown
                // here must not escape the patch's catch block.
                Restore();
            }
            catch
            {
                // an already-failed patch keeps the engine's current day length - nothing deeper to undo
            }
        }

        // ---- the engine ---------------------------------------------------------------

        /// <summary>Writes the solution's day length (or the scene's own while inactive) to EnvMan; a change on a running world is logged with its consequences.</summary>
        private static void ApplyToEnvMan(EnvMan env)
        {
            // Unity can replace EnvMan between scenes; a new instance counts as first even when
            // its value already matches.
            bool first = !ReferenceEquals(env, _writtenEnv);
            if (first)
            {
                _writtenEnv = env;
                // Later instances keep the first scene length; the original value is not
                // overwritten with this mod's own value.
                if (!_sceneDayLength.HasValue)
                {
                    _sceneDayLength = env.m_dayLengthSec;
                }
            }

            // If nothing was ever captured, vanilla 1800 is used while inactive.
            long wanted = Active ? Current.DayLengthSeconds : _sceneDayLength.GetValueOrDefault((long)CycleMath.VanillaDayLengthSeconds);
            long had = env.m_dayLengthSec;
            if (had == wanted)
            {
                return;
            }
            env.m_dayLengthSec = wanted;

            ZNet net = ZNet.instance;
            // A first write, or one with no network clock, has no running world clock to describe,
            // so only the numbers are logged.
            if (first || net == null)
            {
                Log.Info($"EnvMan.m_dayLengthSec {had} -> {wanted} game-seconds.");
                return;
            }

            /* A live change mid-session: the world clock is untouched, so the day counter and the time of day move. The game announces nothing, so say this much. */
            double t = net.GetTimeSeconds();
            // Example: t = 5400 at 1800 -> 3600 gives day 3 -> 1 and raw 0 -> 0.5.
            int dayBefore = (int)(t / had);
            int dayAfter = (int)(t / wanted);
            double raw = Frac(t, had);
            double visual = Frac(t, wanted);
            Log.Always($"day length changed on a running world, {had} -> {wanted} game-seconds: the world clock ({F(t, "0")} game-s) is untouched, so the day counter now reads {dayAfter} (was {dayBefore}) and the time of day moved from raw {F(raw, "0.###")} to {F(visual, "0.###")} of the day; everything stamped in game-seconds (crops, smelters, fires) carries on unchanged. ProductionBasis = GameDays with ProductionScale = 1 keeps the day at 1800 and never does this.");
        }

        // ---- the watcher ---------------------------------------------------------------

        /// <summary>Every five real seconds: if another mod has changed EnvMan.m_dayLengthSec, this mod's day length is put back and the other value is warned about once.</summary>
        public static void Watch(float realDt)
        {
            _watchTimer += realDt;
            // Real time builds up across frames; the check runs at most once per interval, and the
            // leftover time past five seconds is dropped.
            if (_watchTimer < WatchIntervalSeconds)
            {
                return;
            }
            // The timer resets even when the check below returns early, so turning the mod on
            // again waits a full interval.
            _watchTimer = 0f;

            if (!Active || !AstrolabeConfig.PatchSelfCheck.Value)
            {
                return;
            }
            EnvMan env = EnvMan.instance;
            // Only the EnvMan this mod wrote is guarded; a fresh instance gets its length through
            // OnEnvManAwake first.
            if (env == null || !ReferenceEquals(env, _writtenEnv))
            {
                return;
            }

            long wanted = Current.DayLengthSeconds;
            long had = env.m_dayLengthSec;
            if (had == wanted)
            {
                return;
            }
            // The value is put back on every check, but the warning is logged once per distinct
            // foreign value.
            env.m_dayLengthSec = wanted;
            if (had != _foreignLogged)
            {
                _foreignLogged = had;
                Log.Warn($"another mod set EnvMan.m_dayLengthSec to {had}; Astrolabe put its {wanted} back. Two mods are fighting over the day length: turn the other one's day length off (Gamma of Night Lights: [Day night cycle] Enabled = false) or set Astrolabe's Enabled = false.");
            }
        }

        /// <summary>Samples EnvMan.RescaleDayFraction and checks that its knees sit on this mod's sunrise and sunset; a mismatch means another mod has patched it as well. Each distinct error is logged once.</summary>
        private static void SelfCheck(EnvMan env)
        {
            if (!AstrolabeConfig.PatchSelfCheck.Value)
            {
                return;
            }
            // Samples are clamped to 100..10000: fewer would make the tolerance too loose, more
            // would cost too much on the main thread.
            int steps = Math.Max(BandProbe.MinSteps, Math.Min(BandProbe.MaxSteps, AstrolabeConfig.SelfCheckSteps.Value));
            if (RescaleMethod == null)
            {
                // No such method on this game version; say so rather than calling some other mod's answer wrong.
                SelfCheckError("EnvMan.RescaleDayFraction(float) is not in this game build, so the knees cannot be verified (and the patch on it may not have applied).");
                return;
            }

            double sunrise; double sunset;
            try
            {
                // BandProbe samples the live curve and reports where it enters and leaves the
                // daylight band.
                bool found = BandProbe.Find(delegate(float raw) {
                    InvokeArgs[0] = raw;
                    return (float)RescaleMethod.Invoke(env, InvokeArgs);
                }, steps, out sunrise, out sunset, out string why);
                if (!found)
                {
                    SelfCheckError("sampling EnvMan.RescaleDayFraction failed: " + why);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps what the method throws, so the inner exception is the one worth
                // reporting.
                Exception surfaced = ex is TargetInvocationException ti && ti.InnerException != null ? ti.InnerException : ex;
                SelfCheckError("sampling EnvMan.RescaleDayFraction threw " + surfaced.GetType().Name + ": " + surfaced.Message);
                return;
            }

            // Knees can only be located to one sample step; at 100 steps a difference up to about
            // 0.01 passes.
            double tolerance = 1.0 / steps + 1e-6;
            if (Math.Abs(sunrise - Current.SunriseFraction) > tolerance || Math.Abs(sunset - Current.SunsetFraction) > tolerance)
            {
                SelfCheckError("EnvMan.RescaleDayFraction answers with sunrise at raw " + F(sunrise, "0.####") + " and sunset at " + F(sunset, "0.####") + ", not the " + F(Current.SunriseFraction, "0.####") + " / " + F(Current.SunsetFraction, "0.####") + " Astrolabe set: another mod has patched it as well (Gamma of Night Lights' [Day night cycle] does). Turn that feature off; until then the time of day on this machine is that mod's, not this one's.");
                return;
            }

            // A passing check clears the remembered error, so a later identical failure is logged
            // again.
            _selfCheckLogged = null;
            Log.Info($"self-check: EnvMan.RescaleDayFraction answers with sunrise at raw {F(sunrise, "0.####")} and sunset at {F(sunset, "0.####")}, as set ({steps} samples); EnvMan.m_dayLengthSec = {env.m_dayLengthSec}.");
        }

        private static void SelfCheckError(string message)
        {
            if (message == _selfCheckLogged)
            {
                return;
            }
            _selfCheckLogged = message;
            Log.Error("self-check: " + message);
        }

        // ---- the clock, every frame --------------------------------------------------

        /// <summary>ZNet.UpdateNetTime: logs the first tick of each world and, with VerboseLogging, every sunrise and sunset with the real time the segment took.</summary>
        public static void Tick(ZNet net)
        {
            double t = net.GetTimeSeconds();

            // Reset by OnEnvManAwake, so each loaded world logs this line exactly once.
            if (!_loggedFirstTick)
            {
                _loggedFirstTick = true;

                EnvMan env = EnvMan.instance;
                double raw = Current.RawFraction(t);
                Log.Always($"clock live on the {Side}: day {Current.DayAt(t)}, raw day-fraction {F(raw, "0.000")} ({(Current.IsSunUp(raw) ? "daylight" : "night")}), EnvMan day length {(env != null ? env.m_dayLengthSec.ToString() : "unknown, no EnvMan")} game-s, clock at {F(Current.ClockRate, "0.####")}x, {net.GetNrOfPlayers()} player(s).");
            }

            // Observe runs every frame whatever the logging setting; only the message depends on
            // VerboseLogging.
            if (Segments.Observe(Current, t, UnityEngine.Time.realtimeSinceStartup, out SegmentLog.Crossing c) && AstrolabeConfig.VerboseLogging.Value)
            {
                // A sunrise ends a night, so the stretch just measured is the opposite of the new
                // state.
                string ended = c.SunUp ? "night" : "daylight";
                // The first crossing after Forget has no start time, so no duration is given for
                // it.
                string ran = c.Measured ? $"{ended} ran {F(c.RanSeconds / 60.0, "0.00")} real min ({F(c.ScheduledSeconds / 60.0)} scheduled); " : "";
                string next = c.SunUp ? $"daylight for the next {F(Current.DaytimeMinutes)} real min" : $"night for the next {F(Current.NightMinutes)} real min";
                Log.Info($"{(c.SunUp ? "sunrise" : "sunset")}, day {c.Day} ({Side}): {ran}{next}.");
            }
        }

        // ---- reports ------------------------------------------------------------------

        /// <summary>The settings at work (every step) followed by the live state of this machine.</summary>
        public static string Report()
        {
            string describe = Active
                ? Current.Breakdown($"Dvergr Astrolabe 0.4.0 on this {Side}:")
                : $"Dvergr Astrolabe 0.4.0 on this {Side}: disabled ({(HasFailed ? _failure : "Enabled = false")}), vanilla cycle.";

            ZNet net = ZNet.instance;
            EnvMan env = EnvMan.instance;
            if (net == null || env == null)
            {
                return describe + "\n  live       : no world loaded";
            }

            double t = net.GetTimeSeconds();
            double raw = Current.RawFraction(t);
            // With a locked server config a client shows the server as the source.
            string source = AstrolabeConfig.Sync.IsSourceOfTruth ? "this machine's cfg" : "the server (locked)";
            return describe + $"\n  live       : world clock {F(t, "0")} game-s, day {Current.DayAt(t)}, raw day-fraction {F(raw, "0.000")} ({(Current.IsSunUp(raw) ? "daylight" : "night")}), visual {F(env.GetDayFraction(), "0.000")}, EnvMan day length {env.m_dayLengthSec} game-s, {(env.IsTimeSkipping() ? "sleeping (night being skipped)" : "clock running")}; settings from {source}";
        }

        private static double Frac(double t, long length)
        {
            // C# % keeps the dividend's sign, so a negative t would give a negative remainder;
            // adding 1 maps it into [0, 1).
            double f = (t % length) / length;
            return f < 0 ? f + 1 : f;
        }

        private static string F(double value, string format = "0.##")
        {
            return CycleSolution.F(value, format);
        }
    }
}
