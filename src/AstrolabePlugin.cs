/*
 * Awake's order matters: the 0.3 lengths are captured before binding, migrated after it, and the
 * cycle is applied once everything is in place. Each Update then re-applies the cycle after a
 * setting change and advances the watcher and the clock push by the frame's time.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DvergrAstrolabe
{
    /// <summary>The start: binds the settings, patches the game and re-applies the cycle whenever a setting changes.</summary>
    [BepInPlugin(Guid, "DvergrAstrolabe", "0.4.0")]
    public class AstrolabePlugin : BaseUnityPlugin
    {
        public const string Guid = "weldevex.dvergrastrolabe";

        private void Awake()
        {
            Log.Init(Logger);
            // Read before Bind rewrites the file without the 0.3 section.
            AstrolabeConfig.LegacySettings? legacy = AstrolabeConfig.PeekLegacy(Config.ConfigFilePath);
            AstrolabeConfig.Bind(Config);
            if (legacy != null)
            {
                Log.Always(AstrolabeConfig.ApplyLegacy(Config, legacy));
            }
            new Harmony(Guid).PatchAll(typeof(AstrolabePlugin).Assembly);
            new Terminal.ConsoleCommand("astrolabe", "the cycle settings at work and the live state of the clock",
                args => args.Context.AddString(Cycle.Report()));
            Cycle.Apply("startup");
        }

        private void Update()
        {
            if (AstrolabeConfig.Dirty)
            {
                string reason = AstrolabeConfig.DirtyFromServer ? "settings from the server" : "settings changed on this machine";
                // Dirty is cleared before Apply runs, so a change that arrives during Apply leaves
                // the flag set and is picked up on the next frame instead of being lost.
                AstrolabeConfig.ClearDirty();
                Cycle.Apply(reason);
            }
            Cycle.Watch(Time.deltaTime);
            ClockPush.Tick(Time.deltaTime);
        }
    }
}
