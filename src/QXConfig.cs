/*
 * Static front that forwards every call to one shared QXConfigFile held in ConfigFile, so
 * replacing ConfigFile changes what all members read and write.
 */
using System.Collections.Concurrent;

namespace NorveFen
{
    public static class QXConfig
    {
        public static QXConfigFile ConfigFile { get; set; } = new QXConfigFile();
        public static int Count => ConfigFile.Count;

        [Obsolete("Use QXConfigFile.ConcurrentValues instead")]
        public static SortedList<string, string> Values => ConfigFile.Values;

        public static ConcurrentDictionary<string, object> ConcurrentValues => ConfigFile.ConfigValue;
        public static string ConfigFileName => ConfigFile.ConfigFileName;

        /// <summary>
        /// Rereads the last loaded file; before any load the name is unset, so LoadConfig falls
        /// back to ./appconfig.json.
        /// </summary>
        public static bool ReloadConfig()
        {
            string file = ConfigFile.ConfigFileName;

            return ConfigFile.LoadConfig(file);
        }

        public static bool LoadConfig(string fileName = "")
        {
            // Turning thread-safe mode off makes the load also fill the obsolete Values list.
            ConfigFile.IsEnableThreadSafe = false;
            return ConfigFile.LoadConfig(fileName);
        }

        public static string GetConfigValue(string key) => ConfigFile.GetConfigValue<string>(key);
        public static T? GetConfigValue<T>(string key) => ConfigFile.GetConfigValue<T>(key);

        public static void UpdateConfigValue<T>(string key, T value)
             => ConfigFile.UpdateConfigValue<T>(key, value);
    }
}
