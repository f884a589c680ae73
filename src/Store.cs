using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace OceanDrive {
    // The launcher's settings: string values by name, kept as one JSON object in
    // %LOCALAPPDATA%\OceanDrive.
    internal class Store {
        public static readonly string Dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "OceanDrive");
        public static readonly string LogDir = Path.Combine(Dir, "logs");
        static readonly string FilePath = Path.Combine(Dir, "settings.json");
        readonly Dictionary<string, string> values;

        Store(Dictionary<string, string> values) { this.values = values; }

        // No file gives an empty store.
        public static Store Load() {
            if (!File.Exists(FilePath)) return new Store(new Dictionary<string, string>());
            return new Store(new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)));
        }

        public string Get(string key, string otherwise) {
            string value;
            return values.TryGetValue(key, out value) ? value : otherwise;
        }

        public bool Has(string key) { return values.ContainsKey(key); }

        public void Set(string key, string value) { values[key] = value; }

        // Writes the whole file, creating the folder first.
        public void Save() {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(values));
        }
    }
}
