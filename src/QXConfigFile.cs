/*
 * Loads a flat JSON object from a file into a concurrent dictionary keyed by trimmed, lowercased
 * names, and optionally into a sorted text list. LoadConfig clears and refills both stores.
 * GetConfigValue normalizes keys the same way and converts by JSON kind and requested type, while
 * UpdateConfigValue writes only to the dictionary.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace NorveFen
{
    public class QXConfigFile
    {
        /// <summary>
        /// When true, LoadConfig fills only the dictionary and leaves the sorted list empty.
        /// </summary>
        public bool IsEnableThreadSafe { get; set; } = false;
        public int Count => ConcurrentConfigValue.Count;

        [Obsolete("Use ConfigValue instead")]
        public SortedList<string, string> Values => ConfigValueList;

        /// <summary>
        /// Text form of each loaded value; later updates never reach it.
        /// </summary>
        private SortedList<string, string> ConfigValueList = [];
        private ConcurrentDictionary<string, object> ConcurrentConfigValue = [];

        public ConcurrentDictionary<string, object> ConfigValue => ConcurrentConfigValue;
        public string ConfigFileName { get; set; }

        public bool LoadConfig(string fileName = "")
        {
            ReadOnlySpan<byte> bom = [0xEF, 0xBB, 0xBF];
            string ext = "";
            string defFileName = "appconfig.json";

            // A name that does not exist falls back to ./appconfig.json instead of failing here.
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                ConfigFileName = fileName;
            }
            else
            {
                ConfigFileName = "./" + defFileName;
            }

            ext = Path.GetExtension(ConfigFileName);

            // Case-insensitive, so .JSON passes; any other extension throws before the stores are
            // cleared, leaving earlier values in place.
            if (string.Compare(ext, ".json", true) != 0)
            {
                throw new Exception("Invalid file name (*.json)");
            }

            // From here on, a failed read leaves the stores empty or partly filled.
            if (ConfigValueList.Count > 0)
            {
                ConfigValueList.Clear();
            }

            if (!ConcurrentConfigValue.IsEmpty)
            {
                ConcurrentConfigValue.Clear();
            }

            try
            {
                string data = File.ReadAllText(ConfigFileName);

                ReadOnlySpan<byte> fileBytes = Encoding.UTF8.GetBytes(data);

                // A leading U+FEFF left in the text re-encodes to these bytes and is cut off so
                // the reader starts at the JSON.
                if (fileBytes.StartsWith(bom))
                {
                    fileBytes = fileBytes.Slice(bom.Length);
                }

                Utf8JsonReader reader = new Utf8JsonReader(fileBytes);

                if (JsonDocument.TryParseValue(ref reader, out JsonDocument? json))
                {
                    // The values are cloned below, so the document can be disposed at the end.
                    using JsonDocument document = json;
                    JsonElement root = json.RootElement;

                    // A root that is not an object throws, and the load returns false.
                    foreach (var prop in root.EnumerateObject())
                    {
                        if (!IsEnableThreadSafe)
                        {
                            ConfigValueList.Add(prop.Name.Trim().ToLower(), prop.Value.ToString());
                        }

                        // Clone keeps the element valid after disposal; when only the dictionary
                        // is filled, a repeated key keeps its first value instead of failing.
                        ConcurrentConfigValue.TryAdd(prop.Name.Trim().ToLower(), prop.Value.Clone());
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing or unreadable file, bad JSON or a repeated key fails the load.
                QXLog.AddErrLog("QXConfig::LoadConfig()-->" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Missing keys and null results become an empty string.
        /// </summary>
        public string GetConfigValue(string key) => GetConfigValue<string>(key) ?? "";

        public T? GetConfigValue<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return default(T);
            }

            string keyStr = key.Trim().ToLower();

            // Scans every entry rather than using a keyed lookup.
            if (ConcurrentConfigValue.Any(kvp => kvp.Key == keyStr))
            {
                //キーが見つかった
                if (ConcurrentConfigValue[keyStr] is JsonElement element)
                {
                    //文字列の場合
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        string? textValue = element.GetString();

                        if (textValue == null)
                        {
                            return default(T);
                        }

                        // Text is converted to T, so "8080" asked as int gives 8080, while "abc"
                        // throws.
                        return (T?)Convert.ChangeType(textValue, typeof(T));
                    }

                    // Asked for as text, any other value gives its text, as Values holds it.
                    if (typeof(T) == typeof(string))
                    {
                        return (T?)(object)element.ToString();
                    }

                    //数値の場合  
                    if (element.ValueKind == JsonValueKind.Number)
                    {
                        // Only int and double are read; 1.5 asked as int throws, and asking for
                        // long gives 0.
                        if (typeof(T) == typeof(int))
                        {
                            return (T?)(object)element.GetInt32();
                        }
                        else if (typeof(T) == typeof(double))
                        {
                            return (T?)(object)element.GetDouble();
                        }

                        return default(T);
                    }

                    //true/false JSONの正式なフォーマットはfalse/true
                    if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
                    {
                        return (T?)(object)element.GetBoolean();
                    }

                    // Objects, arrays and null come back as the element itself, so T must accept a
                    // JsonElement.
                    return (T?)(object)element;
                }

                // Reached for values stored by UpdateConfigValue, such as int 5 asked as string
                // giving "5".
                return (T?)Convert.ChangeType(ConcurrentConfigValue[keyStr], typeof(T));
            }

            return default(T);
        }

        [Obsolete("Use UpdateConfigValue<T> instead")]
        public void UpdateConfigValue(string key, string value)
            => UpdateConfigValue<string>(key, value);

        public void UpdateConfigValue<T>(string key, T value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            string keyStr = key.Trim().ToLower();

            // Stores the value as given, replacing any loaded JsonElement for that key.
            ConcurrentConfigValue.AddOrUpdate(keyStr, value, (oldKey, oldValue) => value);
        }
    }
}
