// Stand-in for ServerSync. Its network is not rebuilt: the host hands in the values a server sent
// through ReceiveServerValues, which sets each synced entry the way ServerSync does on a client.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _synced = new Dictionary<(string, string), ConfigEntryBase>();
        private ConfigEntryBase _lock;

        public ConfigSync(string name)
        {
        }

        /// <summary>True while a server's values are being written into the entries.</summary>
        public static bool ProcessingServerUpdate { get; private set; }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        /// <summary>False once a server's locked values are in force on this machine.</summary>
        public bool IsSourceOfTruth { get; private set; } = true;

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            _synced[(configEntry.Section, configEntry.Key)] = configEntry;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            _lock = lockingConfig;
            AddConfigEntry(lockingConfig);
        }

        /// <summary>The values a server sent, by section and key, as cfg text.</summary>
        public void ReceiveServerValues(IDictionary<(string Section, string Key), string> values)
        {
            ProcessingServerUpdate = true;
            try
            {
                foreach (KeyValuePair<(string, string), ConfigEntryBase> synced in _synced)
                {
                    if (values.TryGetValue(synced.Key, out string value)) synced.Value.SetSerializedValue(value);
                }
            }
            finally
            {
                ProcessingServerUpdate = false;
            }
            if (_lock != null && values.TryGetValue((_lock.Section, _lock.Key), out string locked))
            {
                IsSourceOfTruth = !bool.TryParse(locked, out bool on) || !on;
            }
        }
    }
}
