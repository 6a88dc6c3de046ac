using System;
using System.Reflection;
using HarmonyLib;

namespace DvergrAstrolabe
{
    // Runs the game clock at the cycle's clock rate: every machine advances ZNet's time
    // by dt times R.
    [HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
    internal static class UpdateNetTimePatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZNet __instance, ref float dt)
        {
            // A non-positive dt goes to the game unscaled, and Cycle.Tick is not called for it.
            if (!Cycle.Active || dt <= 0f) return;

            try
            {
                // dt is scaled before the original method runs, so ZNet adds dt times R to its
                // time. For example, R = 2 advances 0.033 real seconds as 0.066 game-seconds.
                dt = (float)(dt * Cycle.Current.ClockRate);
                Cycle.Tick(__instance);
            }
            catch (Exception e)
            {
                // Any exception is caught and passed to Cycle.Fail. dt may or may not have been
                // scaled by the time it is thrown.
                Cycle.Fail("ZNet.UpdateNetTime", e);
            }
        }
    }

    // With WaveSpeed Vanilla the sea reads a clock that keeps real-time speed: the game
    // time divided by the clock rate, wrapped at a day. FollowClock, or a clock rate of 1,
    // leaves the game's own value.
    [HarmonyPatch(typeof(ZNet), "GetWrappedDayTimeSeconds")]
    internal static class WaterClockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ZNet __instance, ref float __result)
        {
            if (!Cycle.Active || AstrolabeConfig.Waves.Value != WaveSpeed.Vanilla) return true;

            double rate = Cycle.Current.ClockRate;
            // At a rate of 1 the game's own value is already running at real-time speed, so the
            // original method is left to run.
            if (Math.Abs(rate - 1d) < 1e-9) return true;

            // Dividing by R brings the sea back to real-time speed. The result wraps at 86400
            // seconds rather than at the game-day length L.
            __result = (float)((__instance.GetTimeSeconds() / rate) % 86400d);
            return false;
        }
    }

    // During a sleep skip the server pushes its clock to the players more often than
    // vanilla's every 2 seconds, at SleepSkipPushInterval, so the fast-forwarded night
    // looks smoother on their screens.
    internal static class ClockPush
    {
        public const float VanillaPushIntervalSeconds = 2f;

        private static readonly MethodInfo SendNetTime = AccessTools.Method(typeof(ZNet), "SendNetTime");

        private static float _timer;
        private static bool _warned;

        public static void Tick(float realDt)
        {
            ZNet net = ZNet.instance;
            EnvMan env = EnvMan.instance;
            // When any of the conditions fail, the timer is reset, so the next skip starts
            // counting from zero.
            if (net == null || env == null || !net.IsServer() || !Cycle.Active || !env.IsTimeSkipping())
            {
                _timer = 0f;
                return;
            }

            float interval = AstrolabeConfig.SleepSkipPushInterval.Value;
            // An interval of 2 seconds or more adds nothing to vanilla's own push, so no extra
            // sends are made.
            if (interval >= VanillaPushIntervalSeconds)
            {
                _timer = 0f;
                return;
            }

            _timer += realDt;
            if (_timer < interval) return;
            // The timer resets to zero rather than subtracting the interval. Overshoot is dropped,
            // so the real gap is at least one interval and can drift slightly longer.
            _timer = 0f;

            if (SendNetTime == null)
            {
                WarnOnce("ZNet.SendNetTime not found in this game build - extra clock pushes during sleep disabled, vanilla's 2 s sync still applies.");
                return;
            }

            try
            {
                // SendNetTime is private and takes no arguments, so it is called on the instance
                // through reflection.
                SendNetTime.Invoke(net, null);
            }
            catch (Exception e)
            {
                WarnOnce("extra clock push failed (" + e.GetType().Name + ": " + e.Message + ") - vanilla's 2 s sync still applies.");
            }
        }

        /// <summary>
        /// This warns only once per session, since Tick runs every frame during a skip and would
        /// otherwise flood the log.
        /// </summary>
        private static void WarnOnce(string message)
        {
            if (_warned) return;
            _warned = true;
            Log.Warn(message);
        }
    }
}
