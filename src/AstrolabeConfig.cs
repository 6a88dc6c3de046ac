/*
 * Declares every setting of the mod and tracks when any of them changes. Bind creates the entries
 * section by section and passes each through Synced, which registers it with the ServerSync
 * instance and watches it, or through Local, which only watches it. Every watcher raises Dirty,
 * and also DirtyFromServer when the change arrived as a server update; ClearDirty lowers both
 * together. Migration is a separate two-step path. PeekLegacy has to read the raw cfg file before
 * Bind rewrites it, and ApplyLegacy has to run after Bind, because it writes through the bound
 * entries.
 */
using System;
using BepInEx.Configuration;
using ServerSync;

namespace DvergrAstrolabe
{
    // All settings, including what the server imposes on its players.
    //
    // Synced entries take the server's values on every client that connects, and
    // LockConfiguration decides whether players may override them. Any change to an entry
    // sets Dirty (and DirtyFromServer when the change came from the server) so the next
    // update re-applies the settings.
    //
    // Entry order defines the cfg layout and the in-game F5 menu:
    //   1 - General         Enabled, LockConfiguration, VerboseLogging
    //   2 - Cycle           CycleMinutes, DaytimeMinutes, NightMinutes, LengthRule
    //   3 - Production      ProductionScale, ProductionBasis
    //   4 - Clock           SleepSkipPushInterval, WaveSpeed
    //   5 - Compatibility   PatchSelfCheck, SelfCheckSteps
    internal static class AstrolabeConfig
    {
        /// <summary>
        /// ServerSync uses ModRequired with MinimumRequiredVersion to refuse a connection whose
        /// other side lacks the mod or runs an older version. CurrentVersion is what this build
        /// reports to the other side.
        /// </summary>
        public static readonly ConfigSync Sync = new ConfigSync("weldevex.dvergrastrolabe")
        {
            DisplayName = "DvergrAstrolabe",
            CurrentVersion = "0.4.0",
            MinimumRequiredVersion = "0.4.0",
            ModRequired = true,
        };

        /// <summary>
        /// All entry fields stay null until Bind runs, so reading any Value before Bind throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled = null!;
        public static ConfigEntry<bool> LockConfiguration = null!;
        public static ConfigEntry<bool> VerboseLogging = null!;

        /// <summary>
        /// The three lengths are independent entries and can disagree. LengthRule decides which one
        /// gives way, so no code may assume that DaytimeMinutes + NightMinutes equals CycleMinutes.
        /// </summary>
        public static ConfigEntry<float> CycleMinutes = null!;
        public static ConfigEntry<float> DaytimeMinutes = null!;
        public static ConfigEntry<float> NightMinutes = null!;
        /// <summary>
        /// The field names Rule, Basis and Waves differ from their cfg keys. Only the section and
        /// key strings passed to config.Bind tie an entry to the saved file, so renaming a key
        /// string leaves the old value behind and starts from the default.
        /// </summary>
        public static ConfigEntry<LengthRule> Rule = null!;

        public static ConfigEntry<float> ProductionScale = null!;
        public static ConfigEntry<ProductionBasis> Basis = null!;

        public static ConfigEntry<float> SleepSkipPushInterval = null!;
        public static ConfigEntry<WaveSpeed> Waves = null!;

        public static ConfigEntry<bool> PatchSelfCheck = null!;
        public static ConfigEntry<int> SelfCheckSteps = null!;

        /// <summary>
        /// Both flags have private setters, so only the Watch handlers and ClearDirty change them.
        /// DirtyFromServer never becomes true without Dirty also becoming true.
        /// </summary>
        public static bool Dirty { get; private set; }
        public static bool DirtyFromServer { get; private set; }

        /// <summary>
        /// Clears both flags at once. Code that needs to know whether the change came from the
        /// server must read DirtyFromServer before calling this.
        /// </summary>
        public static void ClearDirty()
        {
            Dirty = false;
            DirtyFromServer = false;
        }

        /// <summary>
        /// Joins description lines with "\n" so each line of an example list stays on its own line
        /// in the cfg comment block and in the config manager.
        /// </summary>
        private static string D(params string[] lines) => string.Join("\n", lines);

        /// <summary>
        /// Every entry goes through Synced, Local or Watch, and each of those adds a new
        /// SettingChanged handler. Calling Bind a second time would therefore attach a second
        /// handler to every entry.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // ---- 1 - General -------------------------------------------------------------

            Enabled = Synced(config.Bind("1 - General", "Enabled", true,
                D("Master switch for the whole mod. On = the settings below are in force on the server and for every player who connects. Off = everything is vanilla on every machine (a 30-minute day with 21 minutes of daylight and 9 of night, normal production speed), exactly as if the mod were not installed. The server's value wins; players cannot turn it on or off for themselves.",
                  "Examples:",
                  "  true  = use the cycle configured below (the default).",
                  "  false = switch it all off without uninstalling, for instance to compare with vanilla for an evening.")));

            // This entry is not passed to Synced. Instead it is registered as ServerSync's locking
            // entry, which decides whether the other synced entries may differ from the server's
            // values.
            LockConfiguration = config.Bind("1 - General", "LockConfiguration", true,
                D("On = the server's settings are the only ones that count. Every player who connects gets the server's values automatically and cannot change them for themselves. Off = each player's own cfg file applies to them, which breaks the mod: their clock would run at a different speed from the server's and their sun would be in a different place.",
                  "Examples:",
                  "  true  = leave it on (the default). The only sensible value on a real server.",
                  "  false = only for testing on your own machine when you want to edit values in-game with a config manager."));
            Sync.AddLockingConfigEntry(LockConfiguration);
            // Watched separately so that toggling the lock also raises Dirty, just as a change to
            // a synced value does.
            Watch(LockConfiguration);

            // Local entries are watched but never registered with Sync, so each machine keeps its
            // own value and a server update never overwrites it.
            VerboseLogging = Local(config.Bind("1 - General", "VerboseLogging", false,
                D("Extra lines in BepInEx/LogOutput.log. On = every sunrise and sunset is logged with the day number and how long the daylight or night that just ended really took, in real minutes, against what you configured; every sleep skip; and the self-check result. Off = only the settings summary at startup and after a change. Not synced: the server and each player decide for themselves.",
                  "Examples:",
                  "  true  = you want proof in the log that a 45-minute daytime really lasts 45 minutes.",
                  "  false = normal play (the default).")));

            // ---- 2 - Cycle ---------------------------------------------------------------

            CycleMinutes = Synced(config.Bind("2 - Cycle", "CycleMinutes", 30f,
                new ConfigDescription(
                    D("How many real minutes one full day lasts, from one sunrise to the next (daylight and night together). Vanilla is 30. This is the big dial: set it and the game stretches or shrinks its day to match.",
                      "Examples:",
                      "  30  = a vanilla-length day (with DaytimeMinutes 21 and NightMinutes 9 below).",
                      "  60  = each day takes one real hour.",
                      "  120 = a two-hour day, for builders who hate running out of light.",
                      "  10  = a ten-minute day, for a frantic server.",
                      "DaytimeMinutes + NightMinutes should add up to this; if they do not, LengthRule decides what gives way.",
                      "How the game does it: the day becomes L = round(R x 60 x CycleMinutes) game-seconds long, where R is the clock rate ProductionScale sets. The log prints the working every time the settings are applied."),
                    new AcceptableValueRange<float>(0.5f, 1440f))));

            // AcceptableValueRange makes BepInEx clamp out-of-range values when they are set. For
            // example, a DaytimeMinutes of 0.1 in the cfg becomes 0.25, which can make the sum
            // differ from CycleMinutes even if the file looked consistent.
            DaytimeMinutes = Synced(config.Bind("2 - Cycle", "DaytimeMinutes", 21f,
                new ConfigDescription(
                    D("How many of those minutes the sun is up: from sunrise to sunset. Vanilla is 21 (of 30). Daytime is when the 'Day N' banner appears, monsters are calmer, and sleeping is not possible until the afternoon (halfway through daytime).",
                      "Examples:",
                      "  21 = vanilla (with NightMinutes 9 and CycleMinutes 30).",
                      "  45 = three quarters of an hour of light in a 60-minute day (with NightMinutes 15).",
                      "  10 = short days with a long 20-minute night, horror style (with CycleMinutes 30 and NightMinutes 20).",
                      "  100 = almost the whole of a two-hour day is light (with CycleMinutes 120 and NightMinutes 20).",
                      "How the game does it: the daylight share f = DaytimeMinutes / CycleMinutes puts sunrise at 0.5 - f/2 and sunset at 0.5 + f/2 of the day (vanilla 0.15 and 0.85). The sun crosses the sky at 180 / DaytimeMinutes degrees per real minute (vanilla 8.57)."),
                    new AcceptableValueRange<float>(0.25f, 1440f))));

            NightMinutes = Synced(config.Bind("2 - Cycle", "NightMinutes", 9f,
                new ConfigDescription(
                    D("How many of those minutes the sun is down: from sunset to sunrise, through dusk, midnight (when the day counter ticks over) and dawn. Vanilla is 9 (of 30). Night is when monsters are bolder and you can sleep it away; sleeping still skips to sunrise in 12 real seconds whatever you set here.",
                      "Examples:",
                      "  9  = vanilla (with DaytimeMinutes 21 and CycleMinutes 30).",
                      "  15 = a quarter of an hour of dark in a 60-minute day (with DaytimeMinutes 45).",
                      "  5  = a night that is over almost before you light a torch (with DaytimeMinutes 40 and CycleMinutes 45).",
                      "  20 = a long night, horror style (with DaytimeMinutes 10 and CycleMinutes 30).",
                      "How the game does it: the night sky turns at 180 / NightMinutes degrees per real minute (vanilla 20)."),
                    new AcceptableValueRange<float>(0.25f, 1440f))));

            // Defaults to FitToCycle. With the defaults 30 = 21 + 9 the rule changes nothing until
            // one of the three lengths is edited.
            Rule = Synced(config.Bind("2 - Cycle", "LengthRule", LengthRule.FitToCycle,
                D("What happens when DaytimeMinutes + NightMinutes is not CycleMinutes. When the three add up, this does nothing. When they do not, one of them has to give:",
                  "  FitToCycle        = the day really is CycleMinutes long; daytime and night are shrunk or stretched to fit, keeping their proportions. (The default.)",
                  "  DaytimePlusNight  = the day is as long as daytime + night; CycleMinutes is ignored. (How 0.3 and earlier worked.)",
                  "  CycleMinusNight   = night is exactly NightMinutes; daytime is whatever is left of CycleMinutes.",
                  "  CycleMinusDaytime = daytime is exactly DaytimeMinutes; night is whatever is left of CycleMinutes.",
                  "Example: CycleMinutes 60 with DaytimeMinutes 21 and NightMinutes 9 (you changed the day length and left the other two at vanilla) gives:",
                  "  FitToCycle        = 42 minutes of daylight and 18 of night: vanilla proportions in a 60-minute day.",
                  "  DaytimePlusNight  = a 30-minute day of 21 + 9; the 60 is ignored.",
                  "  CycleMinusNight   = 51 minutes of daylight and 9 of night.",
                  "  CycleMinusDaytime = 21 minutes of daylight and 39 of night.",
                  "The log says which value was adjusted.")));

            // ---- 3 - Production ----------------------------------------------------------

            ProductionScale = Synced(config.Bind("3 - Production", "ProductionScale", 1f,
                new ConfigDescription(
                    D("How fast the world works, as a multiple of vanilla. Everything that runs on the game clock follows it: crops and trees growing; smelters, kilns, furnaces, cooking stations and fermenters working; beehives and sap collectors filling; fires burning fuel; dropped items despawning; berries and other pickables respawning; creature spawners; taming, breeding and growing up; creature health regeneration; traps and ballistas rearming; weather and wind changing. It never changes how fast the sun moves: that comes from the three lengths above.",
                      "Examples:",
                      "  1   = vanilla speed (the default). With ProductionBasis RealTime, crops grow exactly as fast per real minute as in vanilla even on a two-hour day.",
                      "  2   = everything twice as fast: a smelter run that took 30 minutes takes 15.",
                      "  0.5 = everything at half speed, for a slow survival-flavoured server.",
                      "  3   = a busy world where a copper run smelts while you cook dinner.",
                      "Raids, random events, the Rested buff, food and comfort run on real time and are NOT affected.",
                      "How the game does it: with ProductionBasis RealTime this is the clock rate R itself (game-seconds per real second), and a vanilla day of work (1800 game-seconds) takes 30 / ProductionScale real minutes whatever the day length."),
                    new AcceptableValueRange<float>(0.01f, 100f))));

            // ApplyLegacy forces this to GameDays for migrated files, while a fresh file gets the
            // RealTime default.
            Basis = Synced(config.Bind("3 - Production", "ProductionBasis", ProductionBasis.RealTime,
                D("What ProductionScale = 1 means.",
                  "  RealTime = vanilla speed per REAL MINUTE, whatever the day length. A carrot that takes 30 real minutes in vanilla takes 30 real minutes here too, which on a 60-minute day is half a day. The game day is stretched behind the scenes (L = R x 60 x CycleMinutes game-seconds) and the clock runs at R = ProductionScale. The default, and what most servers want: longer days do not slow the world down.",
                  "  GameDays = vanilla speed per GAME DAY, the way 0.3 and earlier worked. A carrot that takes one day in vanilla takes one day here too, which on a 60-minute day is 60 real minutes, twice as slow per real minute. The day stays 1800 x ProductionScale game-seconds and the clock runs at R = ProductionScale x 30 / CycleMinutes.",
                  "Example, CycleMinutes 60 and ProductionScale 1:",
                  "  RealTime = a 3600-game-second day, the clock at normal speed, crops at vanilla real-time speed; one game day holds two vanilla days of growth.",
                  "  GameDays = an 1800-game-second day, the clock at half speed, crops take the same number of days as vanilla (so twice as many real minutes).",
                  "Changing the day length (RealTime does this whenever CycleMinutes or ProductionScale change) makes the day counter and the time of day of an existing world jump once; GameDays with ProductionScale 1 never changes it. See the README.")));

            // ---- 4 - Clock ---------------------------------------------------------------

            SleepSkipPushInterval = Local(config.Bind("4 - Clock", "SleepSkipPushInterval", 0.5f,
                new ConfigDescription(
                    D("Only matters while everyone is asleep. The server runs the skipped night forward in 12 real seconds and tells the players' games where the clock is every so often; this is how often, in seconds. Smaller = the fast-forwarded night looks smoother on players' screens, at the cost of one tiny network packet per player per interval. Vanilla is 2 (about 6 visible steps); 0.5 gives about 24. Has no effect at any other time, because every machine already runs the clock at the same speed. Server side only.",
                      "Examples:",
                      "  0.5 = smooth (the default).",
                      "  2   = exactly vanilla, no extra packets.",
                      "  0.1 = silky: 10 packets per player per second, for the 12 seconds of the skip."),
                    new AcceptableValueRange<float>(0.1f, 2f))));

            // Synced, unlike SleepSkipPushInterval above, so every machine picks the same sea
            // clock when WaterClockPatch reads it.
            Waves = Synced(config.Bind("4 - Clock", "WaveSpeed", WaveSpeed.Vanilla,
                D("How fast the sea moves when the clock runs faster or slower than vanilla (ProductionScale other than 1, or GameDays with a day length other than 30).",
                  "  Vanilla     = waves, the swell under boats and the fish keep real-time speed, so the sea looks and behaves exactly as in vanilla whatever the clock does. (The default.)",
                  "  FollowClock = the sea follows the game clock, as an unmodded game would: at ProductionScale 3 the waves roll three times as fast, and in a storm a hull can take slam damage from a surface that moves that quickly.",
                  "Examples:",
                  "  Vanilla with ProductionScale 2     = the world works twice as fast but the sea looks normal.",
                  "  FollowClock with ProductionScale 2 = the sea rolls at double speed too.",
                  "  Either, with ProductionScale 1 and RealTime = no difference at all.",
                  "Changing the clock speed while Vanilla is selected shifts the wave pattern once, on every machine at the same moment.")));

            // ---- 5 - Compatibility -------------------------------------------------------

            PatchSelfCheck = Local(config.Bind("5 - Compatibility", "PatchSelfCheck", true,
                D("Lets the mod check its own work and tell you if another mod is interfering. On = after the settings are applied, the mod asks the game where sunrise and sunset now are and confirms the answer matches what it set (an error in the log names the other mod's values if not), and every 5 seconds it checks the day length and puts its own value back if something else changed it (a warning in the log says what to turn off). Off = no checks; only if you deliberately let another mod own part of the cycle.",
                  "Examples:",
                  "  true  = leave it on (the default). Costs nothing you would notice.",
                  "  false = you know what you are doing and the warnings are expected.")));

            // The range uses BandProbe's own limits, so a value accepted here is never clamped
            // again by BandProbe.Find, which clamps steps to the same MinSteps..MaxSteps bounds.
            SelfCheckSteps = Local(config.Bind("5 - Compatibility", "SelfCheckSteps", BandProbe.DefaultSteps,
                new ConfigDescription(
                    D("How carefully the self-check reads the game's sunrise and sunset: it samples the day this many times, so the positions it reports are accurate to 1/steps of a day. More = more accurate and slightly more work, done only at startup, when the world loads and after a settings change.",
                      "Examples:",
                      "  1000  = accurate to a tenth of a percent of a day (the default; fine for everyone).",
                      "  100   = coarse but instant.",
                      "  10000 = overkill, for debugging a conflict with another mod."),
                    new AcceptableValueRange<int>(BandProbe.MinSteps, BandProbe.MaxSteps))));
        }

        /// <summary>
        /// Returns the same entry it was given so Bind can assign and register an entry in one
        /// expression.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
        {
            Sync.AddConfigEntry(entry);
            Watch(entry);
            return entry;
        }

        /// <summary>
        /// Returns the entry unchanged after attaching the watcher; it is never added to Sync.
        /// </summary>
        private static ConfigEntry<T> Local<T>(ConfigEntry<T> entry)
        {
            Watch(entry);
            return entry;
        }

        private static void Watch<T>(ConfigEntry<T> entry)
        {
            // The handler ignores its sender and arguments, so any change to any watched entry
            // raises the same flags. Handlers are never removed.
            entry.SettingChanged += (_, _) =>
            {
                Dirty = true;
                // ConfigSync.ProcessingServerUpdate is true only while ServerSync applies values
                // received from the server, so edits made locally or through a config manager
                // raise Dirty alone.
                if (ConfigSync.ProcessingServerUpdate) DirtyFromServer = true;
            };
        }

        // ====================================================================================
        // Migration from 0.3.0
        // ====================================================================================

        public sealed class LegacySettings
        {
            /// <summary>
            /// DayMinutes is the old name for what is now DaytimeMinutes; ApplyLegacy copies it
            /// into that entry.
            /// </summary>
            public float DayMinutes;
            public float NightMinutes;
        }

        // Reads the old DayMinutes and NightMinutes from the [2 - Day And Night] section of
        // the cfg file, before Bind rewrites the file. Null when there is nothing to migrate.
        public static LegacySettings? PeekLegacy(string path)
        {
            // Every file read and parse step is inside the try, so any I/O exception ends in the
            // catch below and counts as nothing to migrate.
            try
            {
                if (!System.IO.File.Exists(path)) return null;

                // Starts outside any section, so key lines before the first header are ignored.
                string section = "";
                float? day = null;
                float? night = null;

                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Strips the brackets and the inner whitespace, for example "[ 2 - Day And
                        // Night ]" becomes "2 - Day And Night".
                        section = line.Substring(1, line.Length - 2).Trim();
                        // The file already has 0.4's own cycle section: nothing to migrate.
                        if (section == "2 - Cycle") return null;
                        continue;
                    }
                    // Only key lines inside the old section count; lines starting with '#' are cfg
                    // comments and are skipped.
                    if (section != "2 - Day And Night" || line.StartsWith("#")) continue;

                    // Splits at the first '=' only. For example "DayMinutes = 21" gives key
                    // "DayMinutes" and value "21", and a line with no '=' is skipped.
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // InvariantCulture means "21.5" parses as 21.5 on every machine, whatever its
                    // locale. A value that fails to parse leaves that setting null, and a key
                    // repeated later in the section overwrites the earlier value.
                    if (key == "DayMinutes" &&
                        float.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float d)) day = d;
                    else if (key == "NightMinutes" &&
                        float.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float n)) night = n;
                }

                // Both old keys must have parsed; a file with only one of them is not migrated.
                return day == null || night == null
                    ? null
                    : new LegacySettings { DayMinutes = day.Value, NightMinutes = night.Value };
            }
            catch
            {
                return null;
            }
        }

        // Carries 0.3's day lengths into the bound entries with ProductionBasis GameDays,
        // saves once, and returns the line for the log.
        public static string ApplyLegacy(ConfigFile config, LegacySettings legacy)
        {
            // Remembers the caller's auto-save setting and turns it off so the four assignments
            // below do not each rewrite the file. The finally block restores it even if an
            // assignment throws.
            bool saving = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // Example: DayMinutes 21 and NightMinutes 9 give CycleMinutes 30, so the three
                // lengths add up and LengthRule has nothing to adjust. Sums above 1440 are clamped
                // by CycleMinutes' range. For example, 1000 + 1000 becomes 1440, and the lengths
                // then disagree.
                CycleMinutes.Value = legacy.DayMinutes + legacy.NightMinutes;
                DaytimeMinutes.Value = legacy.DayMinutes;
                NightMinutes.Value = legacy.NightMinutes;
                Basis.Value = ProductionBasis.GameDays;
            }
            finally
            {
                config.SaveOnConfigSet = saving;
            }
            // Writes the file once with all four migrated values.
            config.Save();
            // Each assignment above fired its watcher and raised Dirty. Clearing the flags here
            // stops the migration itself from being treated as a pending settings change.
            ClearDirty();

            // Reads the values back from the entries rather than from legacy, so the log line
            // shows any clamping that was applied.
            return "migrated the 0.3 settings: DayMinutes " +
                   legacy.DayMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " + NightMinutes " +
                   legacy.NightMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " became CycleMinutes " +
                   CycleMinutes.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   ", DaytimeMinutes " +
                   DaytimeMinutes.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   ", NightMinutes " +
                   NightMinutes.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " with ProductionBasis = GameDays, which keeps the 1800-second day and the " +
                   "per-day economy of 0.3 (set RealTime for vanilla real-time production). The old " +
                   "[2 - Day And Night], [3 - Client Sync] and [4 - Boats] keys and the old " +
                   "[5 - Compatibility] BandDetection / BandProbeSteps are ignored and can be " +
                   "deleted. Clients now need the mod too.";
        }
    }
}
