using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NordeRia.Library
{
    /// <summary>
    /// The user's settings: string values by key, kept in one JSON file under the user's
    /// application-data folder and shared by every running instance. It logs nothing, since it is
    /// read before the logger starts.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// Version of the layout of the settings file. A file stamped with another version, or a
        /// filled file with no stamp, is emptied by CheckSettingsVersion.
        /// </summary>
        private const string SETTINGS_VERSION = "1";
        private const string SETTINGS_VERSION_KEY = "SettingsVersion";

        private static readonly object _Lock = new object();
        private static readonly string _FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Capture", "Settings.json");

        // The values as last read from or written to the file.
        private static Dictionary<string, string> _Values;

        // This process's changes not yet written; a null value is a removal.
        private static readonly Dictionary<string, string> _Pending = new Dictionary<string, string>();

        public static string GetSetting(string key)
        {
            lock (_Lock)
            {
                if (_Pending.TryGetValue(key, out string pending))
                {
                    return pending;
                }
                _Values ??= Read();
                return _Values.TryGetValue(key, out string value) ? value : null;
            }
        }

        public static bool HasSetting(string key)
        {
            return GetSetting(key) != null;
        }

        /// <summary>
        /// Stores the value. It is written to the file at once, or with isRam kept in memory until
        /// the next write or Close.
        /// </summary>
        public static void SetSetting(string key, string value, bool isRam = false)
        {
            lock (_Lock)
            {
                _Pending[key] = value ?? string.Empty;
                if (!isRam)
                {
                    Save();
                }
            }
        }

        public static void RemoveSetting(string key)
        {
            lock (_Lock)
            {
                _Pending[key] = null;
                Save();
            }
        }

        /// <summary>
        /// Empties a store written for another layout of the file and stamps the current one.
        /// </summary>
        public static void CheckSettingsVersion()
        {
            lock (_Lock)
            {
                Dictionary<string, string> values = Read();
                values.TryGetValue(SETTINGS_VERSION_KEY, out string version);
                if (version == SETTINGS_VERSION)
                {
                    return;
                }
                foreach (string key in values.Keys)
                {
                    _Pending[key] = null;
                }
                _Pending[SETTINGS_VERSION_KEY] = SETTINGS_VERSION;
                Save();
            }
        }

        /// <summary>
        /// Writes what is still held in memory. A failed write keeps it held, and settings stay
        /// usable after it.
        /// </summary>
        public static void Close()
        {
            lock (_Lock)
            {
                try
                {
                    Save();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // The changes stay in _Pending, and GetSetting still returns them.
                }
            }
        }

        /// <summary>
        /// A missing or unreadable file reads as empty.
        /// </summary>
        private static Dictionary<string, string> Read()
        {
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_FilePath)) ?? new Dictionary<string, string>();
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Puts this process's changes over the file as it stands now, so that values other
        /// instances wrote are kept, and writes it through a temporary file, so that a reader never
        /// sees half a file.
        /// </summary>
        private static void Save()
        {
            if (_Pending.Count == 0)
            {
                return;
            }
            Dictionary<string, string> values = Read();
            foreach (KeyValuePair<string, string> change in _Pending)
            {
                if (change.Value == null)
                {
                    values.Remove(change.Key);
                }
                else
                {
                    values[change.Key] = change.Value;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_FilePath));
            string tempPath = $"{_FilePath}.{Environment.ProcessId}.tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, _FilePath, true);
            _Values = values;
            _Pending.Clear();
        }
    }
}
