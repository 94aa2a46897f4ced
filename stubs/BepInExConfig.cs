// Stand-in for BepInEx's config files: only what the plug-in and the start reach.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    // An INI-style file: "[Section]" lines, then "Key = Value" lines under "#" comments.
    public partial class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _stored = new Dictionary<(string Section, string Key), string>();
        private readonly Dictionary<(string Section, string Key), Func<string>> _bound = new Dictionary<(string Section, string Key), Func<string>>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // A stored value is read back; a missing or unreadable one takes the default. The file is then rewritten.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            // A key bound a second time finds nothing stored, so it gets a fresh entry holding its
            // default, whereas BepInEx returns the entry already bound. Convert.ChangeType cannot
            // turn text into an enum, so a stored enum falls back to its default here, unlike
            // BepInEx.
            if (_stored.Remove((section, key), out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value);
            _bound[(section, key)] = () =>
                $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(defaultValue)}\n{key} = {Format(entry.Value)}\n";
            Save();
            return entry;
        }

        // Bound entries are written with their descriptions; entries nothing bound are kept as they were.
        public void Save()
        {
            Dictionary<(string Section, string Key), Func<string>> all = new Dictionary<(string Section, string Key), Func<string>>(_bound);
            foreach (KeyValuePair<(string Section, string Key), string> pair in _stored)
            {
                all[pair.Key] = () => $"{pair.Key.Key} = {pair.Value}\n";
            }
            StringBuilder text = new StringBuilder();
            foreach (string section in all.Keys.Select(k => k.Section).Distinct())
            {
                text.Append($"[{section}]\n\n");
                foreach (KeyValuePair<(string Section, string Key), Func<string>> pair in all.Where(p => p.Key.Section == section))
                {
                    text.Append(pair.Value()).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public partial class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Every set rewrites the file here, while BepInEx saves only when SaveOnConfigSet
                // is on and also raises SettingChanged.
                _file.Save();
            }
        }
    }
}
