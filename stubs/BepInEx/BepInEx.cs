// Stand-in for BepInEx: the plug-in attribute and base class, log sources and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }
        internal static BepInPlugin FromType(Type t) => (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Only Logger is set up, named from the attribute. A type without [BepInPlugin] fails here
        /// with a NullReferenceException. BepInEx's BaseUnityPlugin also provides Info and a Config
        /// file, and neither exists in this stub.
        /// </summary>
        protected BaseUnityPlugin() { Logger = Logging.Logger.CreateLogSource(BepInPlugin.FromType(GetType()).Name); }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels are defined. BepInEx's LogLevel is a [Flags] enum that also has None,
    /// Fatal, Debug and All, so LogFatal and LogDebug are missing here too.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    // Prints `[Info   :Muckheim] text`: the level padded to 7 characters, then the source.
    public class ManualLogSource
    {
        internal string DisplayName { get; set; }
        public ManualLogSource(string sourceName) { DisplayName = sourceName; }
        /// <summary>
        /// Writes straight to EngineLoop.Output. A BepInEx log source instead raises LogEvent, and
        /// the registered listeners do the formatting and writing.
        /// </summary>
        public void Log(LogLevel level, object data) => EngineLoop.Output($"[{level,-7}:{DisplayName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly HashSet<string> s_loaded = new HashSet<string>();
        private static GameObject s_manager;
        private static ManualLogSource s_log, s_unityLog;
        private static string s_pluginsDir;

        // Loads every *.dll in pluginsDir and adds each [BepInPlugin] BaseUnityPlugin to "BepInEx_Manager" (its Awake runs).
        public static void Initialize(string pluginsDir)
        {
            if (s_log == null)
            {
                s_log = new ManualLogSource("BepInEx") { DisplayName = "BepInEx".PadLeft(10) };
                s_unityLog = new ManualLogSource("Unity Log") { DisplayName = "Unity Log".PadLeft(10) };
                Application.logMessageReceived += OnUnityLog;
            }
            s_pluginsDir = Path.GetFullPath(pluginsDir);
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveFromPlugins;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugins;
            if (s_manager == null)
            {
                s_manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_manager);
            }
            s_log.LogMessage("Chainloader ready");
            var found = new List<(Type type, BepInPlugin meta)>();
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
                        if (meta != null) found.Add((t, meta));
                    }
                }
            s_log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            foreach (var (type, meta) in found)
            {
                if (!s_loaded.Add(meta.GUID)) { s_log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because a plugin with GUID {meta.GUID} is already loaded"); continue; }
                s_log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try { s_manager.AddComponent(type); }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
                    s_loaded.Remove(meta.GUID);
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
            catch (Exception e) { s_log.LogWarning($"Could not load {Path.GetFileName(path)}: {e.Message}"); return null; }
        }

        private static IEnumerable<Type> TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static Assembly ResolveFromPlugins(object sender, ResolveEventArgs args)
        {
            string file = Path.Combine(s_pluginsDir, new AssemblyName(args.Name).Name + ".dll");
            try { return File.Exists(file) ? Assembly.LoadFrom(file) : null; } catch (Exception) { return null; }
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
            s_unityLog.Log(level, type == LogType.Exception && !string.IsNullOrEmpty(stackTrace) ? condition + Environment.NewLine + stackTrace.TrimEnd() : condition);
        }
    }
}

// src imports this namespace (no type of it is used); a config key names a setting in a .cfg file.
namespace BepInEx.Configuration
{
    public class ConfigDefinition { public string Section, Key; }
}
