// Stand-in for Unity: the engine itself — object registry, activation, messages, cloning, destroying and the frame loop.
// EngineLoop is not Unity API: it is the public driver the host calls (Frame, SceneBuilders, Output, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // ---------------- public driver API ----------------
        public static float FrameStep = 0.05f;                 // simulated seconds one Frame() advances the clocks by
        public static bool QuitRequested;                      // set when Application.Quit() went through
        public static Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        public static List<string> ScreenLabels = new List<string>();   // GUI labels drawn by OnGUI in the last frame
        public static Action<string> Output = line => Console.Out.WriteLine(line);

        // One frame: clocks, Start, Update, coroutines, LateUpdate, OnGUI, deferred destroys, then a scene load requested during the frame.
        public static void Frame()
        {
            if (s_inFrame) throw new InvalidOperationException("EngineLoop.Frame() called from inside a frame.");
            s_inFrame = true;
            try
            {
                RunPendingSceneLoad();
                // The clocks advance by the fixed FrameStep rather than by elapsed time as in
                // Unity. The frame has no FixedUpdate or physics step, so only Update and
                // LateUpdate are ever sent.
                Time.Advance(FrameStep);
                RunStarts();
                RunMessage("Update");
                RunCoroutines();
                RunMessage("LateUpdate");
                RunGUI();
                RunDestroys();
                RunPendingSceneLoad();
                s_behaviours.RemoveAll(b => b.m_destroyed);
                s_coroutines.RemoveAll(c => c.m_done);
            }
            finally { s_inFrame = false; }
        }

        // ---------------- registry ----------------
        internal const int DontDestroyHandle = -1;
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static bool s_inFrame;

        // Prefabs: under an inactive DontDestroyOnLoad root, or a HideFlags.DontSave root.
        private static bool IsPrefab(GameObject root) => (root.m_sceneHandle == DontDestroyHandle && !root.m_activeSelf) || (root.m_hideFlags & HideFlags.DontSave) == HideFlags.DontSave;
        internal static void AddRoot(GameObject go, int sceneHandle) { go.m_sceneHandle = sceneHandle; s_roots.Add(go); }
        internal static GameObject RootOf(GameObject go)
        {
            Transform t = go.m_transform;
            while (!ReferenceEquals(t.m_parent, null)) t = t.m_parent;
            return t.m_gameObject;
        }
        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_gameObject;
            if (go != null) RootOf(go).m_sceneHandle = DontDestroyHandle;
        }

        // ---------------- messages ----------------
        private static readonly Dictionary<(Type, string), MethodInfo> s_messageCache = new Dictionary<(Type, string), MethodInfo>();

        // A parameterless message method (any visibility) on the type or its base types, looked up once per type.
        private static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messageCache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return s_messageCache[(type, name)] = m;
        }

        private static object Call(object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMessage(mb.GetType(), message);
            if (m == null) return;
            object result = Call(mb, m);
            if (message == "Start" && result is IEnumerator routine && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy)
                StartCoroutine(mb, routine);
        }

        internal static void SendMessageTo(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m != null) Call(target, m);
        }

        // ---------------- activation ----------------
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError($"AddComponent asking for invalid type {type}"); return null; }
            if (type == typeof(Transform)) return go.m_transform;
            if (type == typeof(RectTransform)) return ToRectTransform(go);
            // RequireComponent and DisallowMultipleComponent are not checked here, so no required
            // components are added and duplicates are allowed. Unity adds the required components
            // and refuses a second instance of a DisallowMultipleComponent type.
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour mb && go.activeInHierarchy) Wake(mb);
            return c;
        }

        private static RectTransform ToRectTransform(GameObject go)
        {
            if (go.m_transform is RectTransform existing) return existing;
            Transform old = go.m_transform;
            var rt = new RectTransform
            {
                m_gameObject = go, m_parent = old.m_parent, m_children = old.m_children,
                m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale
            };
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            if (!ReferenceEquals(old.m_parent, null)) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            go.m_components[go.m_components.IndexOf(old)] = rt;
            go.m_transform = rt;
            old.m_destroyed = true;
            return rt;
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                s_behaviours.Add(mb);
                Send(mb, "Awake");
            }
            if (mb.m_enabled && !mb.m_enabledCalled && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy)
            {
                mb.m_enabledCalled = true;
                Send(mb, "OnEnable");
            }
        }

        private static void Activate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_destroyed) Wake(mb);
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf && go.activeInHierarchy) Activate(child.m_gameObject);
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_enabledCalled)
                {
                    mb.m_enabledCalled = false;
                    StopAllCoroutines(mb);
                    Send(mb, "OnDisable");
                }
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf) Deactivate(child.m_gameObject);
        }

        private static void ActivationChanged(GameObject go, bool before)
        {
            bool after = go.activeInHierarchy;
            if (!before && after) Activate(go);
            else if (before && !after) Deactivate(go);
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.m_activeSelf == value || go.m_destroyed) return;
            bool before = go.activeInHierarchy;
            go.m_activeSelf = value;
            ActivationChanged(go, before);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_awoken || mb.m_destroyed || !mb.m_gameObject.activeInHierarchy) return;
            if (mb.m_enabled && !mb.m_enabledCalled) { mb.m_enabledCalled = true; Send(mb, "OnEnable"); }
            else if (!mb.m_enabled && mb.m_enabledCalled) { mb.m_enabledCalled = false; Send(mb, "OnDisable"); }
        }

        internal static void SetParent(Transform t, Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(t.m_parent, parent)) return;
            if (!ReferenceEquals(parent, null) && parent.IsChildOf(t)) { Debug.LogError("Cannot make a GameObject a child of itself."); return; }
            GameObject go = t.m_gameObject;
            bool before = go.activeInHierarchy;
            Vector3 pos = t.position; Quaternion rot = t.rotation;
            int scene = RootOf(go).m_sceneHandle;
            if (ReferenceEquals(t.m_parent, null)) s_roots.Remove(go); else t.m_parent.m_children.Remove(t);
            t.m_parent = parent;
            if (ReferenceEquals(parent, null)) AddRoot(go, scene); else parent.m_children.Add(t);
            // Only world position and rotation are restored. Unity's SetParent with
            // worldPositionStays also adjusts the local scale to keep the world scale as far as it
            // can.
            if (worldPositionStays) { t.position = pos; t.rotation = rot; }
            ActivationChanged(go, before);
        }

        // ---------------- destroying (at the end of the frame) ----------------
        private static readonly List<Object> s_destroyQueue = new List<Object>();

        internal static void ScheduleDestroy(Object obj) { if (!obj.m_destroyed) s_destroyQueue.Add(obj); }

        private static void RunDestroys()
        {
            for (int pass = 0; pass < 10 && s_destroyQueue.Count > 0; pass++)
            {
                Object[] due = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object obj in due) DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    SendDestroy(go);
                    if (ReferenceEquals(go.m_transform.m_parent, null)) s_roots.Remove(go);
                    else go.m_transform.m_parent.m_children.Remove(go.m_transform);
                    MarkDestroyed(go);
                    break;
                case Transform _: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.m_enabledCalled) { mb.m_enabledCalled = false; Send(mb, "OnDisable"); }
                        StopAllCoroutines(mb);
                        if (mb.m_awoken) Send(mb, "OnDestroy");
                    }
                    c.m_gameObject?.m_components.Remove(c);
                    c.m_destroyed = true;
                    break;
                case ScriptableObject so: SendMessageTo(so, "OnDisable"); SendMessageTo(so, "OnDestroy"); so.m_destroyed = true; break;
                default: obj.m_destroyed = true; break;
            }
        }

        private static void SendDestroy(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) { StopAllCoroutines(mb); Send(mb, "OnDestroy"); }
            foreach (Transform child in go.m_transform.m_children.ToArray()) SendDestroy(child.m_gameObject);
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.m_destroyed = true;
            foreach (Component c in go.m_components) c.m_destroyed = true;
            foreach (Transform child in go.m_transform.m_children) MarkDestroyed(child.m_gameObject);
        }

        // ---------------- instantiating ----------------
        internal static Object Instantiate(Object original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null) || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_gameObject;
            if (src == null)
            {
                Object copy = original.ShallowCopy();
                copy.NewInstanceID();
                copy.m_name = original.m_name + "(Clone)";
                FixFields(copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
                if (copy is ScriptableObject) { SendMessageTo(copy, "Awake"); SendMessageTo(copy, "OnEnable"); }
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Value is Component c && !(c is Transform)) FixFields(c, map);
            clone.m_name = src.m_name + "(Clone)";
            Transform ct = clone.m_transform, st = src.m_transform;
            if (!ReferenceEquals(parent, null))
            {
                ct.m_parent = parent;
                parent.m_children.Add(ct);
                if (hasPose) { ct.position = position; ct.rotation = rotation; }
            }
            else
            {
                AddRoot(clone, SceneManager.s_activeHandle);
                ct.m_localPosition = hasPose ? position : st.position;
                ct.m_localRotation = hasPose ? rotation : st.rotation;
            }
            if (clone.activeInHierarchy) Activate(clone);
            return original is GameObject ? clone : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { m_name = src.m_name, m_activeSelf = src.m_activeSelf, m_hideFlags = src.m_hideFlags };
            map[src] = go;
            foreach (Component comp in src.m_components)
            {
                if (comp.m_destroyed) continue;
                Component c = (Component)comp.ShallowCopy();
                c.NewInstanceID();
                c.m_gameObject = go;
                if (c is MonoBehaviour mb) { mb.m_awoken = false; mb.m_enabledCalled = false; mb.m_started = false; }
                if (c is Transform t) { t.m_parent = null; t.m_children = new List<Transform>(); go.m_transform = t; }
                go.m_components.Add(c);
                map[comp] = c;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                if (child.m_destroyed) continue;
                GameObject cc = CloneTree(child.m_gameObject, map);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        private sealed class FieldPlan { public FieldInfo Field; public bool Serialized; }
        private static readonly Dictionary<Type, List<FieldPlan>> s_fieldPlans = new Dictionary<Type, List<FieldPlan>>();
        private static readonly HashSet<Type> s_engineBases = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(GameObject), typeof(ScriptableObject) };

        private static List<FieldPlan> PlanFor(Type type)
        {
            if (s_fieldPlans.TryGetValue(type, out var plan)) return plan;
            plan = new List<FieldPlan>();
            for (Type t = type; t != null && !s_engineBases.Contains(t) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Primitive, enum and string fields are skipped, so the clone keeps the
                    // original's values from the shallow copy even when they are private and
                    // non-serialized, where Unity gives such fields their initializer values.
                    // Also, [SerializeField] is not consulted: a private field outside the engine
                    // assembly always counts as non-serialized. Unity copies a private
                    // [SerializeField] field, but here it gets the fresh instance's initializer
                    // value instead.
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                    // The engine's own components keep all their state (Unity serializes it natively).
                    plan.Add(new FieldPlan { Field = f, Serialized = !f.IsDefined(typeof(NonSerializedAttribute)) && (t.Assembly == typeof(Object).Assembly || !f.IsPrivate) });
                }
            return s_fieldPlans[type] = plan;
        }

        // Unity-like copy of a cloned object's fields: references into the cloned hierarchy are remapped; serialized
        // arrays, lists and [Serializable] objects are copied per instance; private non-serialized reference fields
        // get their field-initializer values (as a freshly made component would have them).
        private static void FixFields(Object clone, Dictionary<Object, Object> map)
        {
            List<FieldPlan> plan = PlanFor(clone.GetType());
            object fresh = null; bool freshTried = false;
            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (FieldPlan p in plan)
            {
                FieldInfo f = p.Field;
                object value = f.GetValue(clone);
                if (value == null) continue;
                if (value is Object o) { if (map.TryGetValue(o, out Object mapped)) f.SetValue(clone, mapped); continue; }
                if (f.FieldType.IsValueType && !NeedsDeepCopy(f.FieldType)) continue;
                // A field of a class without [Serializable] counts as serialized when it is
                // public, so it falls to the "kept" branch and the clone shares the original's
                // instance. Unity does not serialize such a type, so its clone would hold the
                // initializer value instead.
                if (p.Serialized && IsSerializable(value.GetType()))
                {
                    object copy = DeepCopy(value, map, visited, 0);
                    if (!ReferenceEquals(copy, value)) f.SetValue(clone, copy);
                }
                else if (p.Serialized && IsUserClass(value.GetType())) { }  // kept: shared with the original
                else if (!f.FieldType.IsValueType)
                {
                    if (!freshTried) { freshTried = true; try { fresh = Activator.CreateInstance(clone.GetType(), true); } catch { fresh = null; } }
                    if (fresh != null) f.SetValue(clone, f.GetValue(fresh));
                }
            }
        }

        private static readonly Dictionary<Type, bool> s_needsDeep = new Dictionary<Type, bool>();
        private static bool NeedsDeepCopy(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (!t.IsValueType) return true;
            if (s_needsDeep.TryGetValue(t, out bool r)) return r;
            s_needsDeep[t] = false;
            return s_needsDeep[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => NeedsDeepCopy(f.FieldType));
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsValueType || (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"));
        }

        private static bool IsUserClass(Type t) => !t.IsValueType && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");

        private static object DeepCopy(object value, Dictionary<Object, Object> map, Dictionary<object, object> visited, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (depth > 12 || !IsSerializable(t)) return value;
            if (!t.IsValueType && visited.TryGetValue(value, out object done)) return done;
            if (value is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (!t.GetElementType().IsPrimitive) { visited[value] = copy; for (int i = 0; i < copy.Length; i++) copy.SetValue(DeepCopy(arr.GetValue(i), map, visited, depth + 1), i); }
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t, list.Count);
                visited[value] = copy;
                foreach (object item in list) copy.Add(DeepCopy(item, map, visited, depth + 1));
                return copy;
            }
            if (t.IsValueType && !NeedsDeepCopy(t)) return value;
            object clone = s_memberwiseClone.Invoke(value, null);
            if (!t.IsValueType) visited[value] = clone;
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(clone);
                    if (v == null) continue;
                    object c = DeepCopy(v, map, visited, depth + 1);
                    if (!ReferenceEquals(c, v)) f.SetValue(clone, c);
                }
            return clone;
        }
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // ---------------- finding (active objects in the loaded scenes, not prefabs) ----------------
        private static void Walk(GameObject go, bool includeInactive, List<GameObject> result)
        {
            if (!includeInactive && !go.m_activeSelf) return;
            result.Add(go);
            foreach (Transform child in go.m_transform.m_children) Walk(child.m_gameObject, includeInactive, result);
        }

        internal static List<T> FindAll<T>(bool includeInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var objects = new List<GameObject>();
            foreach (GameObject root in s_roots.ToArray())
                if (!root.m_destroyed && !IsPrefab(root)) Walk(root, includeInactive, objects);
            var result = new List<T>();
            foreach (GameObject go in objects)
            {
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_components) if (c is T t) result.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.m_instanceID.CompareTo(b.m_instanceID));
            return result;
        }

        internal static void CollectInChildren(GameObject go, Type type, bool includeInactive, List<Component> results, bool firstOnly)
        {
            if (!includeInactive && !go.m_activeSelf) return;
            foreach (Component c in go.m_components) if (type.IsInstanceOfType(c)) { results.Add(c); if (firstOnly) return; }
            foreach (Transform child in go.m_transform.m_children)
            {
                CollectInChildren(child.m_gameObject, type, includeInactive, results, firstOnly);
                if (firstOnly && results.Count > 0) return;
            }
        }

        // ---------------- frame phases ----------------
        private static void RunStarts()
        {
            for (int pass = 0; pass < 5; pass++)
            {
                var todo = s_behaviours.Where(b => !b.m_started && !b.m_destroyed && b.isActiveAndEnabled).ToList();
                if (todo.Count == 0) return;
                foreach (MonoBehaviour mb in todo)
                {
                    if (mb.m_started || mb.m_destroyed || !mb.isActiveAndEnabled) continue;
                    mb.m_started = true;
                    Send(mb, "Start");
                }
            }
        }

        private static void RunMessage(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_destroyed || !mb.m_started || !mb.isActiveAndEnabled) continue;
                MethodInfo m = FindMessage(mb.GetType(), message);
                if (m != null) Call(mb, m);
            }
        }

        // GUI recording: OnGUI runs unless there is no graphics device; labels new since the last frame are printed.
        internal static readonly List<string> s_guiLabels = new List<string>();
        private static readonly HashSet<string> s_lastLabels = new HashSet<string>();
        internal static bool s_inGUI;

        private static void RunGUI()
        {
            s_guiLabels.Clear();
            if (SystemInfo.graphicsDeviceType != Rendering.GraphicsDeviceType.Null)
            {
                s_inGUI = true;
                try
                {
                    foreach (MonoBehaviour mb in s_behaviours.ToArray())
                    {
                        if (mb.m_destroyed || !mb.m_started || !mb.isActiveAndEnabled) continue;
                        MethodInfo m = FindMessage(mb.GetType(), "OnGUI");
                        if (m == null) continue;
                        GUI.color = Color.white;
                        // OnGUI runs once per frame here. Unity calls it once per GUI event, which
                        // is at least a layout pass and a repaint pass every frame.
                        Call(mb, m);
                    }
                }
                finally { s_inGUI = false; }
            }
            ScreenLabels = new List<string>(s_guiLabels);
            foreach (string label in s_guiLabels.Distinct())
                if (!s_lastLabels.Contains(label)) Output("[GUI] " + label);
            s_lastLabels.Clear();
            s_lastLabels.UnionWith(s_guiLabels);
        }

        // ---------------- coroutines ----------------
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("Coroutine couldn't be started because the routine is null."); return null; }
            if (owner.m_destroyed || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs the coroutine to its next yield; a yielded IEnumerator runs nested.
        private static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co, false); return; }
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { Finish(co, false); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y;
                co.m_yieldFrame = Time.s_frameCount;
                co.m_until = y is WaitForSeconds ws ? Time.s_time + ws.m_Seconds : y is WaitForSecondsRealtime wr ? Time.s_realtime + wr.waitTime : 0;
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (Time.s_frameCount <= co.m_yieldFrame) return false;
            switch (co.m_wait)
            {
                case WaitForSeconds _: return Time.s_time >= co.m_until - 1E-6;
                case WaitForSecondsRealtime _: return Time.s_realtime >= co.m_until - 1E-6;
                // Any other yielded value waits exactly one frame, including WaitForEndOfFrame,
                // WaitForFixedUpdate, a Coroutine and an AsyncOperation. Unity resumes after
                // WaitForEndOfFrame within the same frame, and it waits for a yielded Coroutine or
                // AsyncOperation to finish.
                default: return true;
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy) Finish(co, true);
                else if (Ready(co)) Step(co);
            }
        }

        internal static void Finish(Coroutine co, bool dispose)
        {
            co.m_done = true;
            if (dispose)
                while (co.m_stack.Count > 0)
                    try { (co.m_stack.Pop() as IDisposable)?.Dispose(); } catch (Exception e) { Debug.LogException(e); }
            co.m_stack.Clear();
        }

        private static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
                if (!co.m_done && ReferenceEquals(co.m_owner, owner)) Finish(co, true);
        }

        // ---------------- scenes ----------------
        private static string s_pendingScene;

        internal static void RequestSceneLoad(string name)
        {
            if (!s_inFrame) SceneManager.LoadNow(name);
            else s_pendingScene = name;
        }

        private static void RunPendingSceneLoad()
        {
            for (int i = 0; i < 5 && s_pendingScene != null; i++)
            {
                string name = s_pendingScene;
                s_pendingScene = null;
                RunDestroys();
                SceneManager.LoadNow(name);
            }
        }

        internal static void DestroySceneRoots(int handle)
        {
            foreach (GameObject root in s_roots.ToArray())
                if (!root.m_destroyed && root.m_sceneHandle == handle) DestroyNow(root);
            s_destroyQueue.RemoveAll(o => o.m_destroyed);
        }
    }
}
