using System.Text.Json.Nodes;

namespace drarenix.jalreLia
{
    /// <summary>
    /// The app's key/value store (settings, high scores, device id, install token). The values live
    /// in one JSON file under the user's local application data folder: read once on first use and
    /// written again on every change.
    /// </summary>
    public static class AppDataStore
    {
        private static readonly object Sync = new object();
        private static JsonObject? _values;
        private static string _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalreLia", "appdata.json");

        /// <summary>
        /// Setting the path drops the values read so far; the next access reads the new file.
        /// </summary>
        public static string FilePath
        {
            get => _filePath;
            set
            {
                lock (Sync)
                {
                    _filePath = value;
                    _values = null;
                }
            }
        }

        public static bool ContainsKey(string key)
        {
            lock (Sync)
                return Values.ContainsKey(key);
        }

        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static bool GetBoolean(string key, bool defaultValue) => Get(key, defaultValue);

        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);

        public static void Set(string key, string value) => Put(key, JsonValue.Create(value));

        public static void Set(string key, bool value) => Put(key, JsonValue.Create(value));

        public static void Set(string key, int value) => Put(key, JsonValue.Create(value));

        public static void Remove(string key)
        {
            lock (Sync)
            {
                if (Values.Remove(key))
                    Save();
            }
        }

        // A value stored under another type counts as missing, so the caller's default applies.
        private static T Get<T>(string key, T defaultValue)
        {
            lock (Sync)
                return Values[key] is JsonValue value && value.TryGetValue(out T? result) ? result : defaultValue;
        }

        private static void Put(string key, JsonNode? value)
        {
            lock (Sync)
            {
                Values[key] = value;
                Save();
            }
        }

        private static JsonObject Values => _values ??= Load();

        private static JsonObject Load()
        {
            return File.Exists(_filePath) ? (JsonObject)JsonNode.Parse(File.ReadAllText(_filePath))! : new JsonObject();
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, Values.ToJsonString());
        }
    }
}
