// Stand-in for BepInEx: plug-in attributes and base class, log sources, config files and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }
        internal static BepInPlugin FromType(Type t) => (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "plugins");
        public static string BepInExRootPath { get; internal set; } = AppContext.BaseDirectory;
        public static string ConfigPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "config");
        public static string GameRootPath => AppContext.BaseDirectory;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType());
            if (metadata == null) throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource { string SourceName { get; } }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        /// <summary>`[Info   :Muckheim] text`: the level padded to 7 characters, then the source.</summary>
        public override string ToString() => $"[{Level,-7}:{(Source as ManualLogSource)?.DisplayName ?? Source.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource, IDisposable
    {
        public string SourceName { get; }
        internal string DisplayName { get; set; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; DisplayName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            EngineLoop.Output(args.ToString());
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public Type SettingType { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;
        internal ConfigFile File;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            File = file; Definition = definition; DefaultValue = defaultValue; m_value = defaultValue;
            Description = description ?? ConfigDescription.Empty; SettingType = typeof(T);
        }
        public T Value
        {
            get => m_value;
            set { if (Equals(m_value, value)) return; m_value = value; SettingChanged?.Invoke(this, EventArgs.Empty); if (File.SaveOnConfigSet) File.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A BepInEx-style .cfg file: `[Section]` headers and `Key = Value` lines; written only by Save().</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> m_orphans = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => m_entries.Values.Select(e => e.Definition);

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = configDefinition.ToString();
            if (m_entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (m_orphans.TryGetValue(id, out string raw)) { entry.SetSerializedValue(raw); m_orphans.Remove(id); }
            SaveOnConfigSet = save;
            m_entries[id] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(section + "." + key, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string line in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2); continue; }
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                string id = section + "." + l.Substring(0, eq).Trim(), value = l.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(id, out ConfigEntryBase entry)) entry.SetSerializedValue(value); else m_orphans[id] = value;
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var group in m_entries.Values.GroupBy(e => e.Definition.Section))
                {
                    w.WriteLine("[" + group.Key + "]");
                    w.WriteLine();
                    foreach (ConfigEntryBase e in group)
                    {
                        if (e.Description.Description.Length > 0) w.WriteLine("## " + e.Description.Description);
                        w.WriteLine(e.Definition.Key + " = " + e.GetSerializedValue());
                        w.WriteLine();
                    }
                }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(p => p.Instance).Where(p => p != null).ToList();
        public static GameObject ManagerObject { get; private set; }

        private static ManualLogSource s_log;
        private static ManualLogSource s_unityLog;
        private static string s_pluginsDir;
        private static bool s_logHooked;

        /// <summary>Loads every *.dll in pluginsDir and adds each [BepInPlugin] BaseUnityPlugin to "BepInEx_Manager" (its Awake runs).</summary>
        public static void Initialize(string pluginsDir)
        {
            if (s_log == null) { s_log = Logging.Logger.CreateLogSource("BepInEx"); s_log.DisplayName = "BepInEx".PadLeft(10); }
            if (s_unityLog == null) { s_unityLog = Logging.Logger.CreateLogSource("Unity Log"); s_unityLog.DisplayName = "Unity Log".PadLeft(10); }
            if (!s_logHooked) { s_logHooked = true; Application.logMessageReceived += OnUnityLog; }

            s_pluginsDir = Path.GetFullPath(pluginsDir);
            Paths.PluginPath = s_pluginsDir;
            Paths.BepInExRootPath = Path.GetDirectoryName(s_pluginsDir);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath ?? s_pluginsDir, "config");
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveFromPlugins;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugins;

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            s_log.LogMessage("Chainloader ready");

            var found = new List<(Type type, BepInPlugin meta, string path)>();
            if (!Directory.Exists(s_pluginsDir))
                s_log.LogWarning("Plugins folder not found: " + s_pluginsDir);
            else
                foreach (string path in Directory.GetFiles(s_pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    Assembly asm = Load(path);
                    if (asm == null) continue;
                    foreach (Type t in TypesOf(asm))
                    {
                        if (t == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                        BepInPlugin meta = BepInPlugin.FromType(t);
                        if (meta == null) continue;
                        found.Add((t, meta, path));
                    }
                }

            s_log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            foreach (var (type, meta, path) in found)
            {
                if (PluginInfos.ContainsKey(meta.GUID)) { s_log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because a plugin with GUID {meta.GUID} is already loaded"); continue; }
                s_log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta, Location = path };
                PluginInfos[meta.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
                    PluginInfos.Remove(meta.GUID);
                    s_log.LogError($"Error loading [{meta.Name} {meta.Version}]: {inner}");
                }
            }
            s_log.LogMessage("Chainloader startup complete");
        }

        private static Assembly Load(string path)
        {
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(path);
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name) && a.GetName().Name == name.Name);
                if (loaded != null) return loaded;
                // An assembly the host itself ships (UnityEngine, the game, Harmony, ...) is used from there: one copy only.
                string tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
                if (tpa.Split(Path.PathSeparator).Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name.Name, StringComparison.OrdinalIgnoreCase)))
                    try { return Assembly.Load(new AssemblyName(name.Name)); } catch (Exception) { }
                return Assembly.LoadFrom(path);
            }
            catch (Exception e)
            {
                s_log.LogWarning($"Could not load {Path.GetFileName(path)}: {e.Message}");
                return null;
            }
        }

        private static IEnumerable<Type> TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception e) { s_log.LogWarning($"Could not read the types of {asm.GetName().Name}: {e.Message}"); return new Type[0]; }
        }

        private static Assembly ResolveFromPlugins(object sender, ResolveEventArgs args)
        {
            if (s_pluginsDir == null) return null;
            string file = Path.Combine(s_pluginsDir, new AssemblyName(args.Name).Name + ".dll");
            try { return File.Exists(file) ? Assembly.LoadFrom(file) : null; }
            catch (Exception) { return null; }
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
            string text = type == LogType.Exception && !string.IsNullOrEmpty(stackTrace) ? condition + Environment.NewLine + stackTrace.TrimEnd() : condition;
            s_unityLog.Log(level, text);
        }
    }
}
