/*
 * Harmony patches that make EnvMan's day-fraction curve, morning start and sleep skip follow
 * Cycle.Current while Cycle.Active holds; otherwise each prefix returns true and the game's own
 * method runs. The Awake postfix hands each scene's EnvMan to Cycle.OnEnvManAwake, which writes
 * the day length. Exceptions from Awake and SkipToMorning go to Cycle.Fail, which turns Active
 * false, so later calls fall back to vanilla.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DvergrAstrolabe
{
    /// <summary>While the mod is active, EnvMan's day-fraction curve, morning start and sleep skip follow the current solution.</summary>
    [HarmonyPatch(typeof(EnvMan))]
    internal static class EnvManPatches
    {
        [HarmonyPostfix, HarmonyPatch("Awake")]
        private static void Awake(EnvMan __instance)
        {
            try
            {
                Cycle.OnEnvManAwake(__instance);
            }
            catch (Exception ex)
            {
                Cycle.Fail("EnvMan.Awake", ex);
            }
        }

        /// <summary>
        /// Priority.Last puts this prefix after other mods' prefixes; returning false with __result
        /// set skips the game's method.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("RescaleDayFraction"), HarmonyPriority(Priority.Last)]
        private static bool RescaleDayFraction(float fraction, ref float __result)
        {
            if (!Cycle.Active)
            {
                return true;
            }
            __result = Cycle.Current.Rescale(fraction);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch("GetMorningStartSec"), HarmonyPriority(Priority.Last)]
        private static bool GetMorningStartSec(EnvMan __instance, int day, ref double __result)
        {
            if (!Cycle.Active)
            {
                return true;
            }
            __result = Cycle.Current.MorningStartSeconds(__instance.m_dayLengthSec, day);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch("SkipToMorning"), HarmonyPriority(Priority.Last)]
        private static bool SkipToMorning(EnvMan __instance)
        {
            if (!Cycle.Active)
            {
                return true;
            }
            try
            {
                ZNet net = ZNet.instance;
                // If any private field was not found, the throw lands in the catch below:
                // Cycle.Fail makes the mod passive, and returning true lets the game's own skip
                // run this time.
                if (net == null || SkipTime == null || SkipToTime == null || TimeSkipSpeed == null)
                {
                    throw new MissingFieldException("EnvMan", "m_skipTime / m_skipToTime / m_timeSkipSpeed");
                }

                double t = net.GetTimeSeconds();
                long length = __instance.m_dayLengthSec;
                // This is the index of the last sunrise at or before t. With length 1800 and
                // sunrise 0.15 (270 s), t = 2000 gives floor(1730 / 1800) = 0, so the skip targets
                // day 1's sunrise at 2070.
                int day = (int)Math.Floor((t - length * Cycle.Current.SunriseFraction) / length);
                double morning = Cycle.Current.MorningStartSeconds(length, day + 1);
                SkipTime.SetValue(__instance, true);
                SkipToTime.SetValue(__instance, morning);
                TimeSkipSpeed.SetValue(__instance, (morning - t) / 12.0);
                Log.Info($"sleep: skipping from {t:0} to the sunrise of day {day + 1} at {morning:0} game-s ({morning - t:0} game-s in 12 real s).");
                return false;
            }
            catch (Exception ex)
            {
                Cycle.Fail("EnvMan.SkipToMorning", ex);
                return true;
            }
        }

        private static readonly FieldInfo SkipTime = AccessTools.Field(typeof(EnvMan), "m_skipTime");
        private static readonly FieldInfo SkipToTime = AccessTools.Field(typeof(EnvMan), "m_skipToTime");
        private static readonly FieldInfo TimeSkipSpeed = AccessTools.Field(typeof(EnvMan), "m_timeSkipSpeed");
    }
}
