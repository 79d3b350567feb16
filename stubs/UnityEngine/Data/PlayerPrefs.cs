// Stand-in for Unity's PlayerPrefs: int, float and string values by key, read lazily from playerprefs.json in
// Application.persistentDataPath and written back there by Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "playerprefs.json";
        /// <summary>
        /// The lock lets any thread use these methods, while Unity's PlayerPrefs throw a
        /// UnityException when called off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static Dictionary<string, object> values;

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        // A key holding another type reads as the default, as in Unity.
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate) Values.Remove(key);
        }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null) return;
                string path = Path.Combine(Application.persistentDataPath, FileName);
                string temp = path + ".tmp";
                using (var stream = File.Create(temp))
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    var keys = values.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                    w.WriteStartObject();
                    w.WriteStartObject("ints");
                    foreach (var k in keys) if (values[k] is int i) w.WriteNumber(k, i);
                    w.WriteEndObject();
                    w.WriteStartObject("floats");
                    foreach (var k in keys)
                    {
                        if (!(values[k] is float f)) continue;
                        if (float.IsFinite(f)) w.WriteNumber(k, f);
                        else w.WriteString(k, f.ToString(CultureInfo.InvariantCulture));
                    }
                    w.WriteEndObject();
                    w.WriteStartObject("strings");
                    foreach (var k in keys) if (values[k] is string s) w.WriteString(k, s);
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                File.Move(temp, path, true);
            }
        }

        // Forgets the values in memory (unsaved ones are lost, as when the process ends); the next access reads the file.
        internal static void Reload()
        {
            lock (gate) values = null;
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate) Values[key] = value;
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        static Dictionary<string, object> Values => values ??= Load();

        static Dictionary<string, object> Load()
        {
            var loaded = new Dictionary<string, object>();
            string path = Path.Combine(Application.persistentDataPath, FileName);
            if (!File.Exists(path)) return loaded;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (root.TryGetProperty("ints", out var ints))
                {
                    foreach (var p in ints.EnumerateObject()) if (p.Value.TryGetInt32(out int i)) loaded[p.Name] = i;
                }
                if (root.TryGetProperty("floats", out var floats))
                {
                    foreach (var p in floats.EnumerateObject())
                    {
                        string text = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) loaded[p.Name] = f;
                    }
                }
                if (root.TryGetProperty("strings", out var strings))
                {
                    foreach (var p in strings.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String) loaded[p.Name] = p.Value.GetString();
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is IOException)
            {
                Debug.LogWarning($"PlayerPrefs: could not read {path}: {e.Message}");
            }
            return loaded;
        }
    }
}
