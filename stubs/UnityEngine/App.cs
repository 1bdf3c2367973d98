// Stand-in for Unity: Application, Debug, SystemInfo and Screen.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        // Settable by the host (the save root).
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "IronGate", "Valheim");

        // Asks every wantsToQuit handler; if none refuses, EngineLoop.QuitRequested is set and quitting fires.
        public static void Quit()
        {
            if (EngineLoop.QuitRequested) return;
            if (wantsToQuit != null)
                foreach (Func<bool> h in wantsToQuit.GetInvocationList())
                {
                    bool ok;
                    try { ok = h(); }
                    catch (Exception e) { Debug.LogException(e); ok = true; }
                    if (!ok) return;
                }
            // Nothing ends the process: only the flag is set, whereas Unity closes the player once
            // quitting has run.
            EngineLoop.QuitRequested = true;
            foreach (MonoBehaviour mb in EngineLoop.s_behaviours.ToArray())
                if (!mb.m_destroyed && mb.m_awoken) EngineLoop.Send(mb, "OnApplicationQuit");
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            if (logMessageReceived == null) return;
            foreach (LogCallback h in logMessageReceived.GetInvocationList())
            {
                try { h(condition, stackTrace, type); }
                catch (Exception e) { EngineLoop.Output("[Unity] exception in a log handler: " + e.Message); }
            }
        }
    }

    public static class Debug
    {
        private static string Text(object message) => message == null ? "Null" : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString();
        public static void Log(object message) => Application.Log(Text(message), "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(Text(message), "", LogType.Warning);
        public static void LogError(object message) => Application.Log(Text(message), "", LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static class SystemInfo
    {
        // Settable by the host: Null on a dedicated server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, where Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
