/*
 * Keeps one product's per-user settings as a single JSON object in a file. Each get reloads the
 * file, and each set loads it, changes one key and writes the whole object back. Load and Save
 * turn read, parse and write failures into a warning, so callers only ever see an empty object or
 * their fallback value.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Per-user settings of one product, kept as JSON in
    /// %LOCALAPPDATA%/Brimeto/&lt;product&gt;/settings.json. Read and written on every access, so
    /// several AutoCAD sessions see each other's values; a store that cannot be read or written
    /// is logged and treated as empty, never thrown.
    /// </summary>
    public class ProductSettings
    {
        static readonly Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(CMLLoggerManager.ClassLogger);
        /// <summary>
        /// The lock is static, so one lock serves every product's instance in this process and a
        /// set's load, change and save cannot interleave with another get or set.
        /// </summary>
        static readonly object gate = new object();

        internal ProductSettings(string product)
        {
            FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimeto", product, "settings.json");
        }

        internal string FilePath { get; }

        /// <summary>Stores value under key; a null value removes the key.</summary>
        public void SetProductSetting(string key, object value)
        {
            lock (gate)
            {
                JObject settings = Load();
                // Removing the key rather than storing JSON null means a later GetProductSetting
                // returns its fallback.
                if (value == null)
                    settings.Remove(key);
                else
                    settings[key] = JToken.FromObject(value);
                Save(settings);
            }
        }

        internal T GetProductSetting<T>(string key, T fallback)
        {
            lock (gate)
            {
                JToken token = Load()[key];
                try
                {
                    // A missing key or a JSON null gives fallback. A token that will not convert,
                    // such as the text "abc" read as int, is caught below and also gives fallback.
                    return token == null || token.Type == JTokenType.Null ? fallback : token.ToObject<T>();
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                {
                    _logger.Value.Warn("Setting {0} in {1} is not a {2}", key, FilePath, typeof(T).Name);
                    return fallback;
                }
            }
        }

        JObject Load()
        {
            try
            {
                // A missing file gives an empty object with no warning. An unreadable or
                // unparseable file is logged first.
                if (File.Exists(FilePath))
                    return JObject.Parse(File.ReadAllText(FilePath));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                _logger.Value.Warn(ex, "Could not read {0}", FilePath);
            }
            return new JObject();
        }

        void Save(JObject settings)
        {
            try
            {
                // Creates the product folder, since a setting may be saved before anything else
                // has made it.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, settings.ToString(Formatting.Indented));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.Value.Warn(ex, "Could not write {0}", FilePath);
            }
        }
    }
}
