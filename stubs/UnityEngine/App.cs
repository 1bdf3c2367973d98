// Stand-in for Unity: Application, Debug, SystemInfo, Screen, Resources, PlayerPrefs, Input, Cursor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, WindowsServer = 38, LinuxServer = 39 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;
        public static event Action<bool> focusChanged;

        private static string s_persistentDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "IronGate", "Valheim");

        /// <summary>Settable by the host (the save root).</summary>
        public static string persistentDataPath { get => s_persistentDataPath; set => s_persistentDataPath = value; }
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "0.220.5";
        public static string unityVersion => "2022.3.50f1";
        public static string productName { get; set; } = "Valheim";
        public static string companyName { get; set; } = "IronGate";
        public static string identifier => "com.IronGate.Valheim";
        public static string buildGUID => "";
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? (isBatchMode ? RuntimePlatform.WindowsServer : RuntimePlatform.WindowsPlayer)
            : (isBatchMode ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer);
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        /// <summary>Asks every wantsToQuit handler; if none refuses, EngineLoop.QuitRequested is set and quitting fires.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (EngineLoop.QuitRequested) return;
            Func<bool> handlers = wantsToQuit;
            if (handlers != null)
            {
                foreach (Func<bool> h in handlers.GetInvocationList().Cast<Func<bool>>())
                {
                    bool ok;
                    try { ok = h(); }
                    catch (Exception e) { Debug.LogException(e); ok = true; }
                    if (!ok) return;
                }
            }
            EngineLoop.QuitRequested = true;
            foreach (MonoBehaviour mb in EngineLoop.s_behaviours.ToArray())
                if (!mb.m_destroyed && mb.m_awoken) EngineLoop.Send(mb, "OnApplicationQuit");
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            LogCallback threaded = logMessageReceivedThreaded, main = logMessageReceived;
            foreach (LogCallback cb in new[] { threaded, main })
            {
                if (cb == null) continue;
                foreach (LogCallback h in cb.GetInvocationList().Cast<LogCallback>())
                {
                    try { h(condition, stackTrace, type); }
                    catch (Exception e) { EngineLoop.Output("[Unity] exception in a log handler: " + e.Message); }
                }
            }
        }
    }

    public enum SystemLanguage { English = 10, German = 15, French = 14, Spanish = 34, Unknown = 42 }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static ILogger unityLogger { get; } = new Logger();

        private static string Text(object message) => message == null ? "Null" : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString();

        public static void Log(object message) => Application.Log(Text(message), "", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Application.Log(Text(message), "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Application.Log(Text(message), "", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Application.Log(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogAssertion(object message) => Application.Log(Text(message), "", LogType.Assert);
        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        void Log(LogType logType, object message);
        void Log(object message);
    }

    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public void Log(LogType logType, object message) { if (logEnabled) Application.Log(message?.ToString() ?? "Null", "", logType); }
        public void Log(object message) => Log(LogType.Log, message);
    }

    public static class SystemInfo
    {
        /// <summary>Settable by the host: Null on a dedicated server.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => graphicsDeviceType == Rendering.GraphicsDeviceType.Null ? "Null Device" : "Stand-in GPU";
        public static string graphicsDeviceVersion => graphicsDeviceType.ToString();
        public static int graphicsMemorySize => graphicsDeviceType == Rendering.GraphicsDeviceType.Null ? 0 : 4096;
        public static string deviceUniqueIdentifier { get; set; } = Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "CPU";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static bool supportsComputeShaders => graphicsDeviceType != Rendering.GraphicsDeviceType.Null;
    }

    public struct Resolution
    {
        public int width, height;
        public int refreshRate;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        /// <summary>Every live object of the type, including prefabs and inactive ones.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.AllObjects(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => EngineLoop.AllObjects(type).ToArray();
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        public static void UnloadAsset(Object assetToUnload) { }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static void DeleteKey(string key) => s_values.Remove(key);
        public static void DeleteAll() => s_values.Clear();
        public static void Save() { }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    /// <summary>No keyboard or mouse here: the host's actions stand for them.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(string name) => false;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool anyKey => false;
        public static bool anyKeyDown => false;
        public static string inputString => "";
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8, OpenGLES3 = 11,
        PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, PlayStationMobile = 15, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, N3DS = 19, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23, GameCoreXboxOne = 24, GameCoreXboxSeries = 25,
        PlayStation5 = 26, PlayStation5NGGC = 27
    }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
