// Stand-in for BepInEx 5: the configuration file. It is read when it is opened, so a value already
// in the file wins over the default when its entry is bound, and it is written in BepInEx's plain
// layout whenever an entry is bound or set.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            string section = "";
            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (!text.StartsWith("#") && equals > 0)
                {
                    m_fileValues[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.m_value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    // A value that does not parse leaves the default.
                }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine($"## {entry.Description}").AppendLine($"{entry.Key} = {entry.ValueText}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }

        internal string Key { get; }

        internal string Description { get; }

        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        internal T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            m_file = file;
            m_value = defaultValue;
        }

        /// <summary>
        /// Setting a new value saves the file, so a change outlasts a restart.
        /// </summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (!EqualityComparer<T>.Default.Equals(m_value, value))
                {
                    m_value = value;
                    m_file.Save();
                }
            }
        }

        /// <summary>
        /// Invariant culture, and bools in lower case as BepInEx writes them.
        /// </summary>
        internal override string ValueText => m_value is bool flag ? (flag ? "true" : "false") : TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(m_value);
    }
}
