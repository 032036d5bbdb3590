// Stand-in för BepInEx 5: plugin-basen, loggen (varje rad till standard output med sin nivå),
// konfigurationsfilen BepInEx/config/<guid>.cfg och laddaren som skapar pluginen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static void LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin))))
                manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value here only changes the property: unlike BepInEx, it neither saves the file nor
    /// raises SettingChanged.
    /// </summary>
    public sealed class ConfigEntry<T> { public T Value { get; set; } }

    // "Nyckel = värde" under [Sektion]; saknade poster skrivs in med beskrivning och standardvärde.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> values = new();
        private readonly List<(string Section, string Text)> bound = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry and writes the key twice,
        /// where BepInEx returns the existing entry; file text that does not convert makes
        /// ChangeType throw instead of falling back to the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var shown = Convert.ToString(defaultValue, CultureInfo.InvariantCulture).ToLowerInvariant();
            var text = values.TryGetValue((section, key), out var found) ? found : shown;
            bound.Add((section, $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {shown}\n{key} = {text}"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(b => b.Section).Select(g => $"[{g.Key}]\n\n{string.Join("\n\n", g.Select(b => b.Text))}\n"));
            return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
        }
    }
}
