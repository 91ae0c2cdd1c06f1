/*
 * Persists the logged-in user's state and a string-keyed settings map as indented JSON files under
 * the roaming application data folder. The user-state methods are static and read or rewrite their
 * file on every call, raising UserStateChanged after a save or clear so listeners can refresh. The
 * settings map lives in the lazily created singleton: it is loaded once on first Instance access
 * and written back in full after every change. File errors are swallowed throughout, so a missing
 * or unreadable state reaches callers as null and a failed write does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace QuestCastingTool
{
    public class UserStateManager
    {
        /// <summary>
        /// Created and filled from settings.json on first Instance access.
        /// </summary>
        private static UserStateManager _instance;
        private static readonly string _statePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuestCastingTool", "userstate.json");

        private static readonly string _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuestCastingTool", "settings.json");

        /// <summary>
        /// Static and raised with a null sender and EventArgs.Empty, since the methods that raise
        /// it are static.
        /// </summary>
        public static event EventHandler UserStateChanged;

        public static UserStateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new UserStateManager();
                    _instance.LoadSettings();
                }
                return _instance;
            }
        }

        private Dictionary<string, string> _settings = new Dictionary<string, string>();

        private UserStateManager()
        {
        }

        public static void SaveUserState(UserState state)
        {
            try
            {
                var dir = Path.GetDirectoryName(_statePath);
                // Creates the QuestCastingTool folder on first save; WriteAllText then replaces
                // any earlier state.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonConvert.SerializeObject(state, Formatting.Indented);
                File.WriteAllText(_statePath, json);

                // Raised only after the write succeeds; if serialization or writing throws, the
                // catch skips the event.
                UserStateChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        public static UserState LoadUserState()
        {
            try
            {
                if (File.Exists(_statePath))
                {
                    var json = File.ReadAllText(_statePath);
                    var state = JsonConvert.DeserializeObject<UserState>(json);

                    // States older than 30 days count as logged out: a LoginTime 31 days ago gives
                    // TotalDays about 31 > 30 and returns null, though the file stays on disk. A
                    // state without LoginTime never expires here.
                    if (state != null &&
                        state.LoginTime.HasValue &&
                        (DateTime.Now - state.LoginTime.Value).TotalDays > 30)
                    {
                        return null;
                    }

                    return state;
                }
            }
            catch (Exception)
            {
            }

            // Reached when the file is missing or when reading or parsing threw.
            return null;
        }

        public static void ClearUserState()
        {
            try
            {
                if (File.Exists(_statePath))
                {
                    File.Delete(_statePath);
                }

                // Raised even when no file existed, so listeners hear every clear.
                UserStateChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    // A JSON literal null deserializes to null, so the ?? keeps _settings
                    // non-null; a corrupt file reaches the catch and also yields an empty map.
                    _settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception)
            {
                _settings = new Dictionary<string, string>();
            }
        }

        private void SaveSettings()
        {
            try
            {
                var dir = Path.GetDirectoryName(_settingsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Writes the whole map each time, so after a successful save the file mirrors the
                // in-memory settings.
                var json = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                File.WriteAllText(_settingsPath, json);
            }
            catch (Exception)
            {
            }
        }

        public string GetSetting(string key)
        {
            // An unknown key gives null rather than throwing; a null key throws from the
            // dictionary.
            return _settings.TryGetValue(key, out var value) ? value : null;
        }

        public void SaveSetting(string key, string value)
        {
            // Adds or overwrites the key, then rewrites the file at once.
            _settings[key] = value;
            SaveSettings();
        }

        public void RemoveSetting(string key)
        {
            // Skips the file write when the key is absent.
            if (_settings.ContainsKey(key))
            {
                _settings.Remove(key);
                SaveSettings();
            }
        }
    }
}
