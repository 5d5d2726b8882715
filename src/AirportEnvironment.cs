/*
 * Keeps one shared AirportEnvironment, a list of roads, that is read from and written to a JSON
 * file. Load swaps in a new shared instance only when the file parses to a non-null object, then
 * records the file path and a hash of the object re-serialized as indented JSON. Save compares the
 * current JSON's hash and target path with those records to skip unchanged writes, and before
 * writing it shifts numbered backups up by one.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;



namespace OSM2Airport
{
    public class AirportEnvironment
    {
        [JsonIgnore]
        private string _filepath;
        [JsonIgnore]
        private int _hash;

        /// <summary>
        /// Starts as an empty environment, and only non-null results replace it, so GetEnv never
        /// returns null.
        /// </summary>
        private static AirportEnvironment _airenv = new AirportEnvironment();
        public static AirportEnvironment GetEnv()
        {
            return _airenv;
        }
        public static bool Load(string filepath)
        {
            if (File.Exists(filepath))
            {
                try
                {
                    AirportEnvironment env = null;
                    using (TextReader ts = new StreamReader(filepath))
                    {
                        string jsondata = ts.ReadToEnd();
                        // Parsing first makes malformed text throw into the catch below, which
                        // returns false and leaves the shared instance unchanged.
                        JsonDocument.Parse(jsondata).Dispose();
                        env = JsonSerializer.Deserialize<AirportEnvironment>(jsondata);
                    }
                    if (env != null)
                    {
                        _airenv = env;
                        _airenv.SaveHash();
                        _airenv._filepath = filepath;
                        return true;
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }
            // A missing file keeps the current data but adopts the path; Load still reports false.
            if(_airenv != null)
            {
                _airenv._filepath = filepath;
            }
            return false;
        }
        internal void SaveHash()
        {
            string jsondata = System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions() { WriteIndented = true });
            if (jsondata != null)
            {
                _hash = jsondata.GetHashCode();
            }
        }

        /// <summary>
        /// Writes only when the JSON changed, the path differs from the last one, or no file is
        /// there yet.
        /// </summary>
        public void Save(string filepath)
        {
            string jsondata = System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions() { WriteIndented = true });
            if (jsondata == null) return;
            if (string.IsNullOrEmpty(filepath)) return;
            if (jsondata.GetHashCode() == _hash && filepath == _filepath && File.Exists(filepath)) return;
            _filepath = filepath;
            string path = _filepath;
            int cnt = 1;
            while (File.Exists($"{path}.{cnt}")) cnt++;
            for (; cnt > 1; cnt--)
            {
                File.Copy($"{path}.{cnt - 1}", $"{path}.{cnt}", true);
            }
            if (File.Exists(path))
                File.Copy(path, path + ".1", true);
            File.WriteAllText(path, jsondata);
            SaveHash();
        }
        public List<Road> roads { get; set; } = new List<Road>();
    }
}
