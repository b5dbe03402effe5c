// Stand-in for BepInEx.Configuration: a .cfg file of [Section] headers and "Key = Value" lines. Values
// read from the file are kept until a plug-in binds them; binding, setting a value and Save write it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description) { ConfigFile = file; Definition = definition; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description) : base(file, definition, description) { DefaultValue = value = defaultValue; }
        public T DefaultValue { get; }
        public T Value
        {
            get => value;
            set { this.value = value; if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }
        internal override string Text
        {
            get => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set => this.value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value.Trim(), true) : (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                string key = line.Substring(0, split).Trim(), text = line.Substring(split + 1).Trim();
                ConfigEntryBase bound = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (bound != null) bound.Text = text; else orphans[(section, key)] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, (object)description);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue) => Bind(section, key, defaultValue, (object)null);
        ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, object description)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description as string);
            if (orphans.TryGetValue((section, key), out string saved))
            {
                try { entry.Text = saved; } catch (FormatException) { } catch (InvalidCastException) { } catch (ArgumentException) { }
                orphans.Remove((section, key));
            }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new List<string>();
            if (owner != null) lines.Add("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + Environment.NewLine + "## Plugin GUID: " + owner.GUID);
            var all = entries.Select(e => (e.Definition.Section, e.Definition.Key, e.Text, e.Description))
                .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, o.Value, (string)null)));
            foreach (var group in all.GroupBy(e => e.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("");
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(e.Item4)) lines.Add("## " + e.Item4);
                    lines.Add(e.Item2 + " = " + e.Item3);
                }
            }
            File.WriteAllText(ConfigFilePath, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
    }
}
