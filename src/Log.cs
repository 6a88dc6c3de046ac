using BepInEx.Logging;

namespace DvergrAstrolabe
{
    /// <summary>The one place messages go: VerboseLogging filters Info only, the other levels always get through.</summary>
    internal static class Log
    {
        private static ManualLogSource? _source;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        /// <summary>Diagnostics behind VerboseLogging.</summary>
        public static void Info(string message)
        {
            // VerboseLogging is null until the config is bound; Info stays quiet until then.
            if (AstrolabeConfig.VerboseLogging == null || !AstrolabeConfig.VerboseLogging.Value)
            {
                return;
            }
            _source?.LogInfo(message);
        }

        /// <summary>Lines logged regardless of VerboseLogging.</summary>
        public static void Always(string message)
        {
            _source?.LogMessage(message);
        }

        public static void Warn(string message)
        {
            _source?.LogWarning(message);
        }

        public static void Error(string message)
        {
            _source?.LogError(message);
        }
    }
}
