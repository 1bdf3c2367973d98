// Stand-in for Unity: scenes. A scene is built by the code registered in EngineLoop.SceneBuilders under its name.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.s_names.TryGetValue(m_Handle, out string n) ? n : "";
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string> { { EngineLoop.DontDestroyHandle, "DontDestroyOnLoad" }, { 1, "boot" } };
        private static int s_nextHandle = 2;
        internal static int s_activeHandle = 1;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // Outside a frame (host code) the scene loads at once; during a frame it loads at the end of the frame, as in Unity.
        public static void LoadScene(string sceneName) => EngineLoop.RequestSceneLoad(sceneName);

        // Destroys the old scene's objects (not DontDestroyOnLoad ones), builds the new one, then fires sceneLoaded.
        internal static void LoadNow(string name)
        {
            if (!EngineLoop.SceneBuilders.TryGetValue(name, out Action builder))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            EngineLoop.DestroySceneRoots(s_activeHandle);
            s_names.Remove(s_activeHandle);
            s_activeHandle = s_nextHandle++;
            s_names[s_activeHandle] = name;
            try { builder(); }
            catch (Exception e) { Debug.LogException(e); }
            sceneLoaded?.Invoke(new Scene(s_activeHandle), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
