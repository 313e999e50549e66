// Stand-in for the mod loader (BepInEx): the plugin base class with its logger and config file, only what
// McCraftReachPlugin calls. The host creates the plugin with GameObject.AddComponent, as the loader would.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public class BepInProcess(string ProcessName) : Attribute
    {
        public string ProcessName { get; } = ProcessName;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    /// <summary>A bound setting; its value is kept within the description's acceptable range.</summary>
    public class ConfigEntry<T>(ConfigDescription description)
    {
        private T _value;

        public T Value
        {
            get => _value;
            set => _value = (T)(description.AcceptableValues?.Clamp(value) ?? value);
        }
    }

    /// <summary>
    /// A settings file of sections and "key = value" lines. Bind reads a key's value from the file, else takes the
    /// default, and writes the file anew with every bound entry, so that a user can edit it for the next start.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = [];
        private readonly List<(string Section, string Text)> _entries = [];

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith('[') && line.EndsWith(']'))
                        section = line[1..^1];
                    else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value])
                        _read[(section, key.Trim())] = value.Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new(configDescription) { Value = defaultValue };
            if (_read.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add((section, $"\n## {configDescription.Description}\n{key} = {Convert.ToString(entry.Value, CultureInfo.InvariantCulture)}"));
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Section).SelectMany(g => g.Select(e => e.Text).Prepend($"[{g.Key}]")));
            return entry;
        }
    }
}
