/*
 * Reads the settings file once, in the static constructor, into a case-insensitive map from
 * sections to key-value maps. The getters only look values up and never reread the file. GetValue
 * converts the text to the caller's type, AppSetting copies a whole section, and AppSettings and
 * GetNativeValue return the raw text. A separate, concurrent map holds objects the host puts at
 * run time, apart from the file's values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Settings read once from DataManager.settings.ini beside the library: "[Section]" lines,
    /// then "Key = Value" lines; lines starting with '#' or ';' are comments. A key that is
    /// absent, or a value that does not convert, gives the caller's default.
    /// </summary>
    public static class ResourceManager
    {
        public const string SettingsFileName = "DataManager.settings.ini";

        private static readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, object> _runtimeResources =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        static ResourceManager()
        {
            // When the assembly location is empty, as for a single-file app, the folder comes out
            // null or empty, and AppContext.BaseDirectory is used instead.
            string folder = Path.GetDirectoryName(typeof(ResourceManager).Assembly.Location);
            string path = Path.Combine(string.IsNullOrEmpty(folder) ? AppContext.BaseDirectory : folder, SettingsFileName);
            // A missing file leaves every section absent, so every lookup returns the caller's
            // default.
            if (File.Exists(path))
            {
                Load(File.ReadAllLines(path));
            }
        }

        private static void Load(string[] lines)
        {
            Dictionary<string, string> section = null;
            foreach (string raw in lines)
            {
                // Lines are trimmed first, so indented comments and section headers are still
                // recognised.
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                {
                    continue;
                }

                // A repeated section header reopens the existing map. Its keys merge with the
                // earlier ones, and a later duplicate key overwrites the earlier value.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!_sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _sections.Add(name, section);
                    }
                    continue;
                }

                // Key lines before any header are ignored, as are lines with no "=" or starting
                // with it. Only the first "=" splits the line, so "Path = a=b" stores "a=b".
                int eq = line.IndexOf('=');
                if (section != null && eq > 0)
                {
                    // Keys and values are trimmed, so "Rate = 25 " stores key "Rate" with value
                    // "25".
                    section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        private static string Find(string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            // A null section or key gives null rather than reaching a dictionary lookup, which
            // would throw on a null key.
            if (section != null && key != null && _sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        public static T GetValue<T>(string section, string key, T defaultValue = default(T))
        {
            string text = Find(section, key);
            if (text == null)
            {
                return defaultValue;
            }

            // A Nullable target converts to its underlying type, so int? reads "5" as 5.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object value;
                int number;
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type.IsEnum)
                {
                    // Names parse ignoring case. A number string such as "3" also parses, even
                    // when no member has that value.
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(bool) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    // For bool, an integer text counts as its truth value: "0" is false and "2" is
                    // true. The text "true" or "false" falls through to Convert.ChangeType.
                    value = number != 0;
                }
                else
                {
                    // Numbers parse with the invariant culture, so "0.5" means one half whatever
                    // the machine's locale.
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return (T)value;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                // The warning names the section, key, raw text, target type and default before the
                // default is returned.
                Logger.WriteLineWarning("Setting [{0}] {1} = '{2}' is not a {3}; default {4} used.", section, key, text, type.Name, defaultValue);
                return defaultValue;
            }
        }

        /// <summary>
        /// All keys and values of a section; empty when the section is absent.
        /// </summary>
        public static IList<KeyValuePair<string, string>> AppSetting(string section)
        {
            Dictionary<string, string> values;
            if (section != null && _sections.TryGetValue(section, out values))
            {
                // A copy is returned, so callers can change the list without touching the loaded
                // settings.
                return new List<KeyValuePair<string, string>>(values);
            }
            return new List<KeyValuePair<string, string>>();
        }

        public static string AppSettings(string section, string key, string defaultValue)
        {
            // Raw text with no conversion. A key written as "Key =" returns an empty string, not
            // the default.
            return Find(section, key) ?? defaultValue;
        }

        /// <summary>
        /// The raw text of a setting, or null when it is absent.
        /// </summary>
        public static string GetNativeValue(string section, string key)
        {
            return Find(section, key);
        }

        /// <summary>
        /// A value the host has put with SetRuntimeResource, or the default.
        /// </summary>
        public static T GetRuntimeResource<T>(string key, T defaultValue)
        {
            object value;
            if (key == null || !_runtimeResources.TryGetValue(key, out value))
            {
                return defaultValue;
            }
            // An exact type match is returned as is. Otherwise a conversion is tried, so a stored
            // int can be read as a double.
            if (value is T)
            {
                return (T)value;
            }
            try
            {
                // A value that cannot convert, such as the string "abc" read as int, gives the
                // default instead of throwing.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return defaultValue;
            }
        }

        public static void SetRuntimeResource(string key, object value)
        {
            // Putting null removes the key, so a later read returns the default. The key itself
            // must not be null for either branch.
            if (value == null)
            {
                object removed;
                _runtimeResources.TryRemove(key, out removed);
            }
            else
            {
                _runtimeResources[key] = value;
            }
        }
    }
}
