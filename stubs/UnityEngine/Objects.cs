// Stand-in for Unity: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum Space { World = 0, Self = 1 }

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
        public int GetInstanceID() => m_instanceID;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_instanceID;
        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Destroying
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!ReferenceEquals(obj, null)) EngineLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => EngineLoop.DontDestroyOnLoad(target);

        // Instantiating
        public static Object Instantiate(Object original) => EngineLoop.Instantiate(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => EngineLoop.Instantiate(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => EngineLoop.Instantiate(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => EngineLoop.Instantiate(original, null, true, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => EngineLoop.Instantiate(original, parent, true, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        // Finding
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => EngineLoop.FindAll<T>(false, sortMode).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => EngineLoop.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => EngineLoop.FindAll(type, false, sortMode).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => EngineLoop.FindAll(type, findObjectsInactive == FindObjectsInactive.Include, sortMode).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => EngineLoop.FindFirst<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => EngineLoop.FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => EngineLoop.FindFirst<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => EngineLoop.FindFirst<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindObjectOfType<T>() where T : Object => EngineLoop.FindFirst<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => EngineLoop.FindFirst<T>(includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.FindAll<T>(false, FindObjectsSortMode.InstanceID).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineLoop.FindAll<T>(includeInactive, FindObjectsSortMode.InstanceID).ToArray();
        public static Object FindObjectOfType(Type type) { var all = EngineLoop.FindAll(type, false, FindObjectsSortMode.None); return all.Count > 0 ? all[0] : null; }
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.FindAll(type, false, FindObjectsSortMode.InstanceID).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_sceneHandle;
        internal int m_layer;
        internal string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            EngineLoop.AddRoot(this, EngineLoop.ActiveSceneHandle);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(bool bare) { }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get => m_layer; set => m_layer = value; }
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;
        public bool isStatic { get; set; }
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
        public Scene scene => new Scene(EngineLoop.RootOf(this).m_sceneHandle);

        public T AddComponent<T>() where T : Component => (T)EngineLoop.AddComponent(this, typeof(T));
        public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType);

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in m_components) if (c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in m_components) if (c is T t) results.Add(t); }
        public Component[] GetComponents(Type type) { var list = new List<Component>(); foreach (Component c in m_components) if (type.IsInstanceOfType(c)) list.Add(c); return list.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var all = new List<T>(); EngineLoop.CollectInChildren(this, includeInactive, all, true); return all.Count > 0 ? all[0] : default; }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) { var all = new List<Component>(); EngineLoop.CollectInChildren(this, type, includeInactive, all, true); return all.Count > 0 ? all[0] : null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var all = new List<T>(); EngineLoop.CollectInChildren(this, includeInactive, all, false); return all.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); EngineLoop.CollectInChildren(this, includeInactive, results, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var all = new List<Component>(); EngineLoop.CollectInChildren(this, type, includeInactive, all, false); return all.ToArray(); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeSelf) continue;
                T c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeSelf) continue;
                Component c = t.m_gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.m_parent)
                if (includeInactive || t.m_gameObject.m_activeSelf) foreach (Component c in t.m_gameObject.m_components) if (c is T x) list.Add(x);
            return list.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && EngineLoop.SendMessageTo(mb, methodName, value)) any = true;
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        public static GameObject Find(string name) => EngineLoop.FindGameObject(name);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) { var all = FindGameObjectsWithTag(tag); return all.Length > 0 ? all[0] : null; }
        public static GameObject[] FindGameObjectsWithTag(string tag) => EngineLoop.FindAll<GameObject>(false, FindObjectsSortMode.None).FindAll(g => g.m_tag == tag).ToArray();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.m_name : m_name;
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.m_name = value ?? ""; else m_name = value ?? ""; }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_gameObject.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_gameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_gameObject.GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_gameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.BroadcastMessage(methodName, parameter, options);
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
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            IEnumerator routine = EngineLoop.CallForRoutine(this, methodName, value);
            return routine == null ? null : EngineLoop.StartCoroutine(this, routine, methodName);
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopCoroutine(string methodName) => EngineLoop.StopCoroutine(this, methodName);
        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_name = "";
            EngineLoop.SendMessageTo(so, "Awake", null);
            EngineLoop.SendMessageTo(so, "OnEnable", null);
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    // Attributes scripts use; the engine reads SerializeField and RequireComponent.
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MultilineAttribute : Attribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute() { } }
}
