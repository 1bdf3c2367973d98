// Stand-in for Unity: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: equality treats destroyed objects as null, and creation,
    /// destruction, activation, component lookup and coroutines are passed to EngineLoop, which
    /// holds the scene state.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_nextInstanceID;
        internal int m_instanceID = ++s_nextInstanceID;
        internal string m_name = "";
        internal bool m_destroyed;
        internal HideFlags m_hideFlags;
        internal void NewInstanceID() { m_instanceID = ++s_nextInstanceID; m_destroyed = false; }
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) { m_name = value ?? ""; }
        public HideFlags hideFlags { get => m_hideFlags; set => m_hideFlags = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed, bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_instanceID;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) { if (!ReferenceEquals(obj, null)) EngineLoop.ScheduleDestroy(obj); }
        public static void DontDestroyOnLoad(Object target) => EngineLoop.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Instantiate(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Instantiate(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Instantiate(original, null, true, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => EngineLoop.FindAll<T>(false, sortMode).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => EngineLoop.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object { List<T> all = EngineLoop.FindAll<T>(false, FindObjectsSortMode.None); return all.Count > 0 ? all[0] : null; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_sceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            EngineLoop.AddRoot(this, SceneManagement.SceneManager.s_activeHandle);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }
        internal GameObject(bool bare) { }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        public void SetActive(bool value) => EngineLoop.SetActive(this, value);

        public T AddComponent<T>() where T : Component => (T)EngineLoop.AddComponent(this, typeof(T));
        public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType);
        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() => m_components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) { var all = new List<Component>(); EngineLoop.CollectInChildren(this, typeof(T), includeInactive, all, true); return all.Count > 0 ? (T)(object)all[0] : default; }
        public Component GetComponentInChildren(Type type, bool includeInactive) { var all = new List<Component>(); EngineLoop.CollectInChildren(this, type, includeInactive, all, true); return all.Count > 0 ? all[0] : null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var all = new List<Component>(); EngineLoop.CollectInChildren(this, typeof(T), includeInactive, all, false); return all.ConvertAll(c => (T)(object)c).ToArray(); }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.m_name : m_name;
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.m_name = value ?? ""; else m_name = value ?? ""; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_gameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) EngineLoop.EnabledChanged(mb); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.m_awoken);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_enabledCalled, m_started;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && ReferenceEquals(routine.m_owner, this)) EngineLoop.Finish(routine, true); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.SendMessageTo(so, "Awake");
            EngineLoop.SendMessageTo(so, "OnEnable");
            return so;
        }
    }
}
