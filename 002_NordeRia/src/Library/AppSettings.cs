using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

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

        /// <summary>
        /// Values set with isRam wait this long in memory, so a burst of them costs one write.
        /// </summary>
        private const int RAM_FLUSH_MILLISECONDS = 2000;

        private static readonly object _Lock = new object();
        private static readonly string _FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Capture", "Settings.json");

        // The values as last read from or written to the file, and the time of that file.
        private static Dictionary<string, string> _Values = new Dictionary<string, string>();
        private static DateTime _FileTime = DateTime.MinValue;

        // This process's changes not yet written; a null value is a removal.
        private static readonly Dictionary<string, string> _Pending = new Dictionary<string, string>();
        private static Timer _FlushTimer;

        public static string GetSetting(string key)
        {
            lock (_Lock)
            {
                if (_Pending.TryGetValue(key, out string pending))
                {
                    return pending;
                }
                Reload();
                return _Values.TryGetValue(key, out string value) ? value : null;
            }
        }

        public static bool HasSetting(string key)
        {
            return GetSetting(key) != null;
        }

        /// <summary>
        /// Stores the value. It is written to the file at once, or with isRam a moment later
        /// together with the other such values, and at the latest by Close.
        /// </summary>
        public static void SetSetting(string key, string value, bool isRam = false)
        {
            lock (_Lock)
            {
                _Pending[key] = value ?? string.Empty;
                if (isRam)
                {
                    if (_FlushTimer == null)
                    {
                        _FlushTimer = new Timer(_ => Flush(), null, RAM_FLUSH_MILLISECONDS, Timeout.Infinite);
                    }
                }
                else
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
                Reload();
                _Values.TryGetValue(SETTINGS_VERSION_KEY, out string version);
                if (version == SETTINGS_VERSION)
                {
                    return;
                }
                foreach (string key in _Values.Keys)
                {
                    _Pending[key] = null;
                }
                _Pending[SETTINGS_VERSION_KEY] = SETTINGS_VERSION;
                Save();
            }
        }

        /// <summary>
        /// Writes what is still held in memory. Settings stay usable after it.
        /// </summary>
        public static void Close()
        {
            Flush();
        }

        /// <summary>
        /// Runs on the timer's thread as well, so a failed write is kept pending for the next
        /// write instead of being thrown there.
        /// </summary>
        private static void Flush()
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
        /// Reads the file again when another instance has written it since this one last did.
        /// A missing or unreadable file reads as empty.
        /// </summary>
        private static void Reload()
        {
            DateTime fileTime = File.Exists(_FilePath) ? File.GetLastWriteTimeUtc(_FilePath) : DateTime.MinValue;
            if (fileTime == _FileTime)
            {
                return;
            }
            try
            {
                _Values = fileTime == DateTime.MinValue ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_FilePath)) ?? new Dictionary<string, string>();
            }
            catch (Exception)
            {
                _Values = new Dictionary<string, string>();
            }
            _FileTime = fileTime;
        }

        /// <summary>
        /// Puts this process's pending changes over the file as it stands now and writes it through
        /// a temporary file, so that a reader never sees half a file and other instances' values
        /// are kept.
        /// </summary>
        private static void Save()
        {
            if (_FlushTimer != null)
            {
                _FlushTimer.Dispose();
                _FlushTimer = null;
            }
            if (_Pending.Count == 0)
            {
                return;
            }
            Reload();
            Dictionary<string, string> values = new Dictionary<string, string>(_Values);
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
            _FileTime = File.GetLastWriteTimeUtc(_FilePath);
        }
    }
}
