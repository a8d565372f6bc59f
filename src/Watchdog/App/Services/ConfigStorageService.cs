/*
 * Keeps string key/value pairs in an in-memory dictionary mirrored to a JSON file in the settings
 * folder. The file is read once in the constructor. Every change rewrites the whole file, while
 * reads come only from memory.
 */
using Galdelin.KioskConsts.PathData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Watchdog.App.Services
{
    /// <summary>
    /// Надає інтерфейс для збереження та читання runtime конфігурацій з файлової системи.
    /// </summary>
    public class ConfigStorageService
    {
        private readonly string _filePath;
        private Dictionary<string, string> _cache;

        public ConfigStorageService()
        {
            _filePath = Path.Combine(WatchdogPathHelper.SettingsPath, "runtime-config.json");
            _cache = LoadFromFile();
        }

        private Dictionary<string, string> LoadFromFile()
        {
            // A missing file gives an empty store. The first Set then creates the file, provided
            // the settings folder exists.
            if (!File.Exists(_filePath))
                return new Dictionary<string, string>();

            var json = File.ReadAllText(_filePath);
            // Deserialize returns null for a JSON null literal, which the ?? turns into an empty
            // store. Malformed JSON throws out of the constructor.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }

        private void SaveToFile()
        {
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }

        public void Set(string key, string value)
        {
            // The indexer adds a new key or overwrites an existing one. A null key throws before
            // anything is saved.
            _cache[key] = value;
            SaveToFile();
        }

        public string Get(string key)
            => _cache.TryGetValue(key, out var value) ? value : null;

        public void Remove(string key)
        {
            // The file is rewritten only when the key was actually present.
            if (_cache.Remove(key))
                SaveToFile();
        }

        // Зручні методи для DateTime
        public void SetDateTime(string key, DateTime value)
        {
            // The "o" format keeps the Kind. For example, a UTC value ends in "Z" and reads back
            // as UTC.
            _cache[key] = value.ToString("o"); // ISO 8601
            SaveToFile();
        }

        public DateTime? GetDateTime(string key)
        {
            // RoundtripKind restores the stored Kind. A missing key or text that does not parse
            // gives null instead of throwing.
            if (_cache.TryGetValue(key, out var value) &&
                DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return dt;
            return null;
        }
    }
}
