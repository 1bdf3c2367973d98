// Stand-in for Unity: scenes. A scene is built by the code registered in EngineLoop.SceneBuilders under its name.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        private SceneManager.SceneData Data => SceneManager.Find(m_Handle);
        public string name => Data?.Name ?? "";
        public string path => Data?.Name ?? "";
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { int h = m_Handle; return EngineLoop.s_roots.FindAll(g => !g.m_destroyed && g.m_sceneHandle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int Handle; public string Name; public int BuildIndex; public bool Loaded; }

        private static readonly List<SceneData> s_scenes = new List<SceneData>();
        private static int s_nextHandle = 1;
        internal static int s_activeHandle;
        internal static double s_loadTime;

        static SceneManager() { ResetScenes(); }

        internal static void ResetScenes()
        {
            s_scenes.Clear();
            s_scenes.Add(new SceneData { Handle = EngineLoop.DontDestroyHandle, Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true });
            var boot = new SceneData { Handle = s_nextHandle++, Name = "boot", BuildIndex = -1, Loaded = true };
            s_scenes.Add(boot);
            s_activeHandle = boot.Handle;
        }

        internal static SceneData Find(int handle) => s_scenes.Find(s => s.Handle == handle);

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_scenes.FindAll(s => s.Handle != EngineLoop.DontDestroyHandle).Count;
        public static int sceneCountInBuildSettings => EngineLoop.SceneBuilders.Count;
        public static Scene GetActiveScene() => new Scene(s_activeHandle);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == EngineLoop.DontDestroyHandle) return false;
            Scene old = GetActiveScene();
            s_activeHandle = scene.handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_scenes.FindAll(s => s.Handle != EngineLoop.DontDestroyHandle)[index].Handle);
        public static Scene GetSceneByName(string name) { SceneData d = s_scenes.Find(s => s.Name == name && s.Handle != EngineLoop.DontDestroyHandle); return new Scene(d?.Handle ?? 0); }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { EngineLoop.RootOf(go).m_sceneHandle = scene.handle; }

        /// <summary>Outside a frame (host code) the scene loads at once; during a frame it loads at the end of the frame, as in Unity.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => EngineLoop.RequestSceneLoad(sceneName, mode, null, true);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex));
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            EngineLoop.RequestSceneLoad(sceneName, mode, op, false);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            SceneData d = s_scenes.Find(s => s.Name == sceneName && s.Handle != EngineLoop.DontDestroyHandle);
            if (d != null) Unload(d);
            op.Complete();
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene.name);

        private static string NameOf(int index)
        {
            int i = 0;
            foreach (string key in EngineLoop.SceneBuilders.Keys) { if (i == index) return key; i++; }
            return "#" + index;
        }
        private static int IndexOf(string name)
        {
            int i = 0;
            foreach (string key in EngineLoop.SceneBuilders.Keys) { if (key == name) return i; i++; }
            return -1;
        }

        private static void Unload(SceneData d)
        {
            EngineLoop.DestroySceneRoots(d.Handle);
            d.Loaded = false;
            s_scenes.Remove(d);
            sceneUnloaded?.Invoke(new Scene(d.Handle));
        }

        internal static void LoadNow(string name, LoadSceneMode mode)
        {
            if (!EngineLoop.SceneBuilders.TryGetValue(name, out Action builder))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            Scene old = GetActiveScene();
            int previous = s_activeHandle;
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in s_scenes.ToArray())
                    if (d.Handle != EngineLoop.DontDestroyHandle) Unload(d);
            var data = new SceneData { Handle = s_nextHandle++, Name = name, BuildIndex = IndexOf(name), Loaded = true };
            s_scenes.Add(data);
            Scene scene = new Scene(data.Handle);
            if (mode == LoadSceneMode.Single)
            {
                s_activeHandle = data.Handle;
                s_loadTime = Time.s_time;
                activeSceneChanged?.Invoke(old, scene);
            }
            s_activeHandle = data.Handle;
            try { builder(); }
            catch (Exception e) { Debug.LogException(e); }
            if (mode == LoadSceneMode.Additive) s_activeHandle = previous;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        public override string ToString() => GetType().Name;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public int GetPersistentEventCount() => 0;
        public void Invoke() { foreach (UnityAction c in m_Calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in m_Calls.ToArray()) c(arg0); }
    }
}
