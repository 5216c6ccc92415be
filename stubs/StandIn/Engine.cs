// Stand-in for Unity's player loop: the frame driver, object registry, lifecycle messages, coroutines and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn {
    public static partial class Engine {
        // Set by Application.Quit(); the host ends its loop when it sees it.
        public static bool QuitRequested { get; set; }

        // The layer of the flat ground (Physics.ground); a cast whose mask leaves it out does not hit the ground.
        public static int GroundLayer { get; set; } = 11;

        internal const int DontDestroyOnLoadScene = -1;
        internal static int ActiveSceneHandle = 1;
        private static int nextSceneHandle = 1;
        private static readonly Dictionary<int, string> sceneNames = new Dictionary<int, string> { { 1, "init" }, { DontDestroyOnLoadScene, "DontDestroyOnLoad" } };

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Object> assets = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Collider> colliders = new List<Collider>();
        private static readonly List<Camera> cameras = new List<Camera>();
        private static bool behavioursDirty;
        private static int sequence;
        private static int destroyedSinceCompact;

        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> delayedDestroy = new List<KeyValuePair<float, Object>>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static float fixedAccumulator;
        private static double clock, unscaledClock, fixedClock;

        private class PendingInvoke {
            public MonoBehaviour owner;
            public string method;
            public float due;
            public float repeat;
        }

        // ---------- The frame ----------

        public static void Step(float deltaTime) {
            // A frame here runs Start, Update, due Invokes, coroutines resumed after yield null,
            // LateUpdate, then the FixedUpdate steps, end-of-frame coroutines and destroys. Unity
            // runs the FixedUpdate steps before Update.
            if (deltaTime < 0f) deltaTime = 0f;
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = deltaTime;
            Time.s_DeltaTime = deltaTime * Time.s_TimeScale;
            // The clocks add up in double, as Unity's do, and are read as float: a float sum drifts.
            Time.s_Time = (float)(clock += Time.s_DeltaTime);
            Time.s_UnscaledTime = (float)(unscaledClock += deltaTime);
            // Realtime since startup follows the unscaled time fed to Step, not the wall clock
            // that Unity reads.
            Time.s_RealtimeSinceStartup = Time.s_UnscaledTime;
            Time.s_FrameStartTime = Time.s_Time;

            RunStarts();
            foreach (MonoBehaviour b in Snapshot()) if (b.m_Started && Runs(b)) Call(b, "Update");
            RunInvokes();
            ResumeCoroutines(0);
            foreach (MonoBehaviour b in Snapshot()) if (b.m_Started && Runs(b)) Call(b, "LateUpdate");

            // No cap is put on deltaTime, unlike Unity's Time.maximumDeltaTime. A long frame
            // instead runs fixed steps up to the 100000 guard, after which the leftover time is
            // dropped.
            fixedAccumulator += Time.s_DeltaTime;
            float fdt = Time.s_FixedDeltaTime;
            int guard = 0;
            while (fdt > 0f && fixedAccumulator >= fdt && guard++ < 100000) {
                fixedAccumulator -= fdt;
                Time.s_FixedTime = (float)(fixedClock += fdt);
                Time.s_InFixedTimeStep = true;
                float saved = Time.s_DeltaTime;
                Time.s_DeltaTime = fdt;
                try {
                    foreach (MonoBehaviour b in Snapshot()) if (b.m_Started && Runs(b)) Call(b, "FixedUpdate");
                    ResumeCoroutines(2);
                } finally {
                    Time.s_DeltaTime = saved;
                    Time.s_InFixedTimeStep = false;
                }
            }
            if (guard >= 100000) fixedAccumulator = 0f;

            ResumeCoroutines(1);
            ProcessDestroys();
        }

        private static bool Runs(MonoBehaviour b) => !b.isDestroyed && b.m_Enabled && b.m_GameObject.Live;

        private static List<MonoBehaviour> Snapshot() {
            if (behavioursDirty) {
                behaviours.RemoveAll(b => b.isDestroyed);
                behaviours.Sort((a, b) => {
                    int oa = ExecutionOrder(a.GetType()), ob = ExecutionOrder(b.GetType());
                    return oa != ob ? oa.CompareTo(ob) : a.m_Sequence.CompareTo(b.m_Sequence);
                });
                behavioursDirty = false;
            }
            return new List<MonoBehaviour>(behaviours);
        }

        private static void RunStarts() {
            for (int round = 0; round < 16; round++) {
                bool any = false;
                foreach (MonoBehaviour b in Snapshot()) {
                    if (b.m_Started || !b.m_Awoken || !Runs(b)) continue;
                    b.m_Started = true;
                    any = true;
                    object result = Call(b, "Start");
                    if (result is IEnumerator e) StartCoroutine(b, e);
                }
                if (!any) break;
            }
        }

        // ---------- Messages ----------

        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();

        private static int ExecutionOrder(Type type) {
            if (!orderCache.TryGetValue(type, out int order)) {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                order = attr != null ? attr.order : 0;
                orderCache[type] = order;
            }
            return order;
        }

        private static MethodInfo FindMessage(Type type, string name) {
            if (!messageCache.TryGetValue(type, out var byName)) messageCache[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Only parameterless methods count as messages in this lookup, so a message that Unity
            // passes an argument to, such as OnCollisionEnter(Collision), is never found here.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType) {
                foreach (MethodInfo candidate in t.GetMethods(flags)) {
                    if (candidate.Name == name && candidate.GetParameters().Length == 0 && !candidate.IsGenericMethodDefinition) { m = candidate; break; }
                }
                if (m != null) break;
            }
            byName[name] = m;
            return m;
        }

        // Calls a parameterless message on a MonoBehaviour (or any object); an exception is printed, not thrown.
        internal static object Call(object target, string message) {
            if (target == null) return null;
            if (target is Component c && !(target is MonoBehaviour)) return null;
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try {
                return m.Invoke(target, null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e, target as Object);
            } catch (Exception e) {
                Debug.LogException(e, target as Object);
            }
            return null;
        }

        // SendMessage / ScriptableObject messages: a method by name with no or one argument.
        internal static void Invoke(object target, string message, object arg = null) {
            // A target with no method of that name gets nothing and no log, whereas Unity's
            // SendMessage by default logs an error for a missing receiver. Only the first match is
            // called, searching from the most derived type up.
            if (target == null) return;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
            for (Type t = target.GetType(); t != null; t = t.BaseType) {
                foreach (MethodInfo m in t.GetMethods(flags | BindingFlags.DeclaredOnly)) {
                    if (m.Name != message) continue;
                    int n = m.GetParameters().Length;
                    if (n > 1) continue;
                    try {
                        m.Invoke(target, n == 0 ? null : new[] { arg });
                    } catch (TargetInvocationException e) {
                        Debug.LogException(e.InnerException ?? e, target as Object);
                    }
                    return;
                }
            }
        }

        // ---------- Registry ----------

        internal static void RegisterGameObject(GameObject go) { gameObjects.Add(go); }
        internal static void RegisterAsset(Object o) { assets.Add(o); }

        internal static int RootIndex(Transform t) {
            int handle = t.m_GameObject.m_Scene, i = 0;
            foreach (GameObject go in gameObjects) {
                if (go.isDestroyed || !(go.m_Transform.m_Parent is null) || go.m_Scene != handle) continue;
                if (ReferenceEquals(go.m_Transform, t)) return i;
                i++;
            }
            return 0;
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive) {
            var result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object)) {
                foreach (GameObject go in gameObjects) {
                    if (go.isDestroyed || go.Root().m_Scene == 0) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) result.Add(go);
                    foreach (Component c in go.m_Components) if (!c.isDestroyed && type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
                foreach (Object o in assets) if (!o.isDestroyed && type.IsInstanceOfType(o)) result.Add(o);
            return result;
        }

        internal static List<Object> FindAll(Type type) {
            var result = new List<Object>();
            foreach (GameObject go in gameObjects) {
                if (go.isDestroyed) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (Component c in go.m_Components) if (!c.isDestroyed && type.IsInstanceOfType(c)) result.Add(c);
            }
            foreach (Object o in assets) if (!o.isDestroyed && type.IsInstanceOfType(o)) result.Add(o);
            return result;
        }

        internal static GameObject FindGameObject(string name) {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (GameObject go in gameObjects) {
                if (!go.Live) continue;
                if (slash < 0) {
                    if (go.name == path && (name[0] != '/' || go.m_Transform.m_Parent is null)) return go;
                } else if (go.m_Transform.m_Parent is null && go.name == path.Substring(0, slash)) {
                    Transform t = go.m_Transform.Find(path.Substring(slash + 1));
                    if (t != null && t.m_GameObject.Live) return t.m_GameObject;
                }
            }
            return null;
        }

        internal static List<T> InChildren<T>(GameObject go, bool includeInactive) {
            var result = new List<T>();
            CollectChildren(go, includeInactive, result);
            return result;
        }
        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> result) {
            if (go.isDestroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (Component c in go.m_Components) if (c is T t && !c.isDestroyed) result.Add(t);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) CollectChildren(child.m_GameObject, includeInactive, result);
        }

        internal static List<T> InParent<T>(GameObject go, bool includeInactive) {
            var result = new List<T>();
            for (Transform t = go.m_Transform; !(t is null); t = t.m_Parent) {
                GameObject g = t.m_GameObject;
                if (g.isDestroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                foreach (Component c in g.m_Components) if (c is T x && !c.isDestroyed) result.Add(x);
            }
            return result;
        }

        // ---------- Components and their lifecycle ----------

        internal static Component AddComponent(GameObject go, Type type) {
            if (go == null || go.isDestroyed) throw new NullReferenceException("AddComponent on a destroyed GameObject");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) {
                Debug.LogError("AddComponent: " + (type == null ? "null" : type.FullName) + " is not a component type.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(go, type);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && go.GetComponent(need) == null) AddComponent(go, need);
            // DisallowMultipleComponent is not checked, so a second copy of such a component is
            // added, where Unity refuses it.
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(go, c);
            if (go.Live) Wake(c);
            return c;
        }

        private static void Attach(GameObject go, Component c) {
            c.m_GameObject = go;
            c.m_Sequence = ++sequence;
            go.m_Components.Add(c);
            if (c is MonoBehaviour b) { behaviours.Add(b); behavioursDirty = true; }
            else if (c is Collider col) colliders.Add(col);
            else if (c is Camera cam) cameras.Add(cam);
        }

        // The live colliders / cameras (on active objects in a scene), in creation order.
        internal static List<Collider> LiveColliders() {
            var list = new List<Collider>();
            foreach (Collider c in colliders) if (!c.isDestroyed && c.m_GameObject.Live) list.Add(c);
            return list;
        }

        private static Transform ReplaceTransform(GameObject go, Type type) {
            Transform old = go.m_Transform;
            if (type.IsInstanceOfType(old)) return old;
            if (!old.GetType().IsAssignableFrom(type)) {
                Debug.LogError("AddComponent: " + go.name + " already has a " + old.GetType().Name + ".");
                return null;
            }
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.m_Sequence = ++sequence;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (!(old.m_Parent is null)) {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = t;
            }
            foreach (Transform child in old.m_Children) { child.m_Parent = t; t.m_Children.Add(child); }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.isDestroyed = true;
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.m_Transform = t;
            return t;
        }

        private static void Wake(Component c) {
            if (c.isDestroyed) return;
            if (!c.m_Awoken) {
                c.m_Awoken = true;
                Call(c, "Awake");
            }
            if (c.isDestroyed || !c.m_GameObject.Live) return;
            if (!c.m_EnabledCalled && (!(c is Behaviour b) || b.m_Enabled)) {
                c.m_EnabledCalled = true;
                Call(c, "OnEnable");
            }
        }

        private static void Sleep(Component c) {
            if (c.m_EnabledCalled) {
                c.m_EnabledCalled = false;
                Call(c, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b) {
            if (b.isDestroyed || b.m_GameObject == null || !b.m_GameObject.Live || !b.m_Awoken) return;
            if (b.m_Enabled) Wake(b);
            else Sleep(b);
        }

        // A GameObject's liveness (active in hierarchy, in a scene) may have changed: fire the messages down its hierarchy.
        internal static void LiveChanged(GameObject go, bool wasLive) {
            bool now = go.Live;
            if (now == wasLive) return;
            if (now) WakeTree(go);
            else SleepTree(go, true);
        }

        private static void WakeTree(GameObject go) {
            if (go.isDestroyed || !go.Live) return;
            foreach (Component c in go.m_Components.ToArray()) Wake(c);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) WakeTree(child.m_GameObject);
        }

        private static void SleepTree(GameObject go, bool top) {
            if (go.isDestroyed || (!top && !go.m_ActiveSelf)) return;
            foreach (Component c in go.m_Components.ToArray()) {
                Sleep(c);
                if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) SleepTree(child.m_GameObject, false);
        }

        // ---------- Destroy ----------

        internal static void QueueDestroy(Object obj, float delay) {
            if (obj is null || obj.isDestroyed) return;
            if (delay > 0f) { delayedDestroy.Add(new KeyValuePair<float, Object>(Time.s_Time + delay, obj)); return; }
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            pendingDestroy.Add(obj);
        }

        private static void ProcessDestroys() {
            for (int i = delayedDestroy.Count - 1; i >= 0; i--) {
                if (delayedDestroy[i].Key <= Time.s_Time) {
                    Object o = delayedDestroy[i].Value;
                    delayedDestroy.RemoveAt(i);
                    QueueDestroy(o, 0f);
                }
            }
            for (int round = 0; round < 8 && pendingDestroy.Count > 0; round++) {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            Compact();
        }

        internal static void DestroyNow(Object obj) {
            if (obj is null || obj.isDestroyed) return;
            if (obj is GameObject go) {
                DestroyTree(go);
                if (!(go.m_Transform.m_Parent is null)) go.m_Transform.m_Parent.m_Children.Remove(go.m_Transform);
            } else if (obj is Transform) {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                return;
            } else if (obj is Component c) {
                Sleep(c);
                if (c.m_Awoken) Call(c, "OnDestroy");
                if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
                c.isDestroyed = true;
                c.m_GameObject?.m_Components.Remove(c);
            } else {
                obj.isDestroyed = true;
                if (obj is ScriptableObject) Call(obj, "OnDestroy");
                assets.Remove(obj);
            }
            destroyedSinceCompact++;
        }

        private static void DestroyTree(GameObject go) {
            if (go.isDestroyed) return;
            bool live = go.Live;
            Component[] comps = go.m_Components.ToArray();
            if (live) foreach (Component c in comps) Sleep(c);
            foreach (Component c in comps) {
                if (c.m_Awoken) Call(c, "OnDestroy");
                if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) DestroyTree(child.m_GameObject);
            foreach (Component c in comps) c.isDestroyed = true;
            go.isDestroyed = true;
        }

        private static void Compact() {
            if (destroyedSinceCompact == 0) return;
            destroyedSinceCompact = 0;
            gameObjects.RemoveAll(g => g.isDestroyed);
            behaviours.RemoveAll(b => b.isDestroyed);
            colliders.RemoveAll(c => c.isDestroyed);
            cameras.RemoveAll(c => c.isDestroyed);
            coroutines.RemoveAll(c => c.done);
        }

        // ---------- Instantiate ----------

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation) {
            if (original is null || original.isDestroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcGo == null) {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(srcGo, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            root.name = srcGo.name + "(Clone)";
            Transform src = srcGo.m_Transform, t = root.m_Transform;
            Vector3 worldPos = src.position;
            Quaternion worldRot = src.rotation;
            root.m_Scene = ActiveSceneHandle;
            if (!(parent is null) && !parent.isDestroyed) {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
                if (position.HasValue) { t.position = position.Value; t.rotation = rotation ?? Quaternion.identity; }
                else if (worldStays) { t.position = worldPos; t.rotation = worldRot; }
            } else if (position.HasValue) {
                t.m_LocalPosition = position.Value;
                t.m_LocalRotation = rotation ?? Quaternion.identity;
            } else {
                t.m_LocalPosition = worldPos;
                t.m_LocalRotation = worldRot;
            }
            if (root.Live) WakeTree(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map) {
            var go = new GameObject(src.name, src.m_Transform.GetType(), null, 0);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            foreach (Component c in src.m_Components) {
                if (c.isDestroyed || c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(go, copy);
                map[c] = copy;
            }
            foreach (Transform child in src.m_Transform.m_Children) {
                if (child.isDestroyed) continue;
                GameObject cg = CloneTree(child.m_GameObject, map);
                cg.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        private static List<FieldInfo> CopiedFields(Type type) {
            // Every instance field is copied, private ones included, except readonly,
            // NonSerialized, delegate, UnityEvent, dictionary and non-List generic collection
            // fields. Unity's Instantiate copies serialized fields, which include UnityEvents and
            // leave out private fields without SerializeField.
            if (fieldCache.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Transform) && t != typeof(Object); t = t.BaseType) {
                foreach (FieldInfo f in t.GetFields(flags)) {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    Type ft = f.FieldType;
                    if (typeof(Delegate).IsAssignableFrom(ft) || typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(ft)) continue;
                    if (typeof(IDictionary).IsAssignableFrom(ft)) continue;
                    if (ft.IsGenericType && !(ft.GetGenericTypeDefinition() == typeof(List<>)) && typeof(IEnumerable).IsAssignableFrom(ft) && !ft.IsValueType) continue;
                    list.Add(f);
                }
            }
            fieldCache[type] = list;
            return list;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map) {
            if (src is Transform st) {
                var dt = (Transform)dst;
                dt.m_LocalPosition = st.m_LocalPosition;
                dt.m_LocalRotation = st.m_LocalRotation;
                dt.m_LocalScale = st.m_LocalScale;
            }
            foreach (FieldInfo f in CopiedFields(src.GetType())) {
                object value = f.GetValue(src);
                f.SetValue(dst, Remap(value, map));
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map) {
            // Objects that belong to the cloned tree are remapped to their clones. Plain class
            // instances, including those inside arrays and Lists, stay shared with the original,
            // whereas Unity gives the clone its own copy of each serializable class field.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array) {
                var copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)) {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        // ---------- Coroutines ----------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.isDestroyed || !owner.m_GameObject.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(c);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner) {
            if (owner.m_Coroutines == null) return;
            foreach (Coroutine c in owner.m_Coroutines.ToArray()) Finish(c);
        }

        private static void Finish(Coroutine c) {
            c.done = true;
            c.stack.Clear();
            c.owner?.m_Coroutines?.Remove(c);
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        private static void Advance(Coroutine c) {
            int guard = 0;
            while (!c.done && guard++ < 100000) {
                if (c.stack.Count == 0) { Finish(c); return; }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try {
                    moved = top.MoveNext();
                } catch (Exception e) {
                    Debug.LogException(e, c.owner);
                    Finish(c);
                    return;
                }
                if (c.done) return;
                if (!moved) { c.stack.Pop(); continue; }
                object cur = top.Current;
                c.frame = Time.s_FrameCount;
                c.waiting = cur;
                switch (cur) {
                    case null:
                        return;
                    case WaitForSeconds ws:
                        c.waitUntil = Time.s_Time + ws.seconds;
                        return;
                    case CustomYieldInstruction _:
                    case WaitForEndOfFrame _:
                    case WaitForFixedUpdate _:
                    case Coroutine _:
                        return;
                    // A yielded AsyncOperation is resumed on the next frame whatever its progress,
                    // whereas Unity waits until the operation is done.
                    case AsyncOperation _:
                        return;
                    case IEnumerator nested:
                        c.waiting = null;
                        c.stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        // phase 0: after Update; 1: end of frame; 2: after a FixedUpdate.
        private static void ResumeCoroutines(int phase) {
            if (coroutines.Count == 0) return;
            foreach (Coroutine c in coroutines.ToArray()) {
                if (c.done) continue;
                MonoBehaviour owner = c.owner;
                if (owner == null || owner.isDestroyed) { Finish(c); continue; }
                if (!owner.m_GameObject.activeInHierarchy) continue;
                object w = c.waiting;
                bool ready;
                if (phase == 1) ready = w is WaitForEndOfFrame;
                else if (phase == 2) ready = w is WaitForFixedUpdate;
                else if (w is WaitForEndOfFrame || w is WaitForFixedUpdate) ready = false;
                else if (c.frame >= Time.s_FrameCount && !(w is Coroutine)) ready = false;
                else if (w is WaitForSeconds) ready = Time.s_Time >= c.waitUntil;
                else if (w is CustomYieldInstruction cy) ready = !SafeKeepWaiting(cy, c);
                else if (w is Coroutine other) ready = other.done;
                else ready = true;
                if (ready) Advance(c);
            }
            coroutines.RemoveAll(x => x.done);
        }

        private static bool SafeKeepWaiting(CustomYieldInstruction cy, Coroutine c) {
            try {
                return cy.keepWaiting;
            } catch (Exception e) {
                Debug.LogException(e, c.owner);
                Finish(c);
                return true;
            }
        }

        // ---------- Invoke ----------

        internal static void CancelInvoke(MonoBehaviour owner, string method) {
            invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        }
        private static void RunInvokes() {
            if (invokes.Count == 0) return;
            foreach (PendingInvoke i in invokes.ToArray()) {
                if (i.owner.isDestroyed) { invokes.Remove(i); continue; }
                if (i.due > Time.s_Time) continue;
                if (i.repeat > 0f) i.due += i.repeat;
                else invokes.Remove(i);
                Call(i.owner, i.method);
            }
        }

        // ---------- Scenes ----------

        internal static string SceneName(int handle) => sceneNames.TryGetValue(handle, out string n) ? n : "";
        internal static bool SceneLoaded(int handle) => handle != 0 && sceneNames.ContainsKey(handle);

        // Switches the active scene: destroys every object not kept by DontDestroyOnLoad (nor HideFlags.DontSave, nor an asset), makes a new
        // scene of that name active, lets populate fill it, then fires activeSceneChanged and sceneLoaded.
        public static void LoadScene(string name, Action populate = null) {
            // The switch happens at once, inside this call, whereas SceneManager.LoadScene in
            // Unity completes on the next frame. The new scene's contents come from populate, not
            // from a scene file.
            Scene old = SceneManager.GetActiveScene();
            var kept = new List<GameObject>();
            foreach (GameObject go in gameObjects.ToArray()) {
                if (go.isDestroyed || !(go.m_Transform.m_Parent is null)) continue;
                if (go.m_Scene == DontDestroyOnLoadScene || go.m_Scene == 0) continue;
                if ((go.hideFlags & HideFlags.DontSave) != 0) { kept.Add(go); continue; }
                DestroyNow(go);
            }
            Compact();
            SceneManager.RaiseUnloaded(old);
            sceneNames.Remove(ActiveSceneHandle);
            ActiveSceneHandle = ++nextSceneHandle;
            sceneNames[ActiveSceneHandle] = name ?? "";
            foreach (GameObject go in kept) go.m_Scene = ActiveSceneHandle;
            Scene scene = SceneManager.GetActiveScene();
            if (populate != null) {
                try { populate(); } catch (Exception e) { Debug.LogException(e); }
            }
            SceneManager.RaiseActiveSceneChanged(old, scene);
            SceneManager.RaiseLoaded(scene, LoadSceneMode.Single);
        }

        // ---------- Assets (Addressables, Resources) ----------

        private static readonly Dictionary<string, Object> namedAssets = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Object> placeholders = new Dictionary<string, Object>();

        // A GameObject that is an asset (a prefab): no scene, no messages, found only by Resources.FindObjectsOfTypeAll;
        // Instantiate makes live copies of it.
        public static GameObject NewPrefab(string name, params Type[] components) {
            var go = new GameObject(name, typeof(Transform), null, 0);
            if (components != null) foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        // Turns a GameObject made at run time into a prefab (a root taken out of its scene).
        public static void MakePrefab(GameObject go) {
            if (go == null) return;
            if (!(go.m_Transform.m_Parent is null)) go.m_Transform.SetParent(null, false);
            bool wasLive = go.Live;
            go.m_Scene = 0;
            LiveChanged(go, wasLive);
        }

        // What Addressables.LoadAssetAsync(key) / Resources.Load(key) answer for that key.
        public static void SetAsset(string key, Object asset) {
            if (asset is GameObject go && go.m_Transform.m_Parent is null && go.m_Scene != 0) MakePrefab(go);
            namedAssets[key] = asset;
        }

        internal static Object LoadAsset(object keyObject, Type type) {
            string key = keyObject?.ToString() ?? "";
            if (namedAssets.TryGetValue(key, out Object found) && found) {
                if (type.IsInstanceOfType(found)) return found;
                if (found is GameObject fg && typeof(Component).IsAssignableFrom(type)) {
                    Component c = fg.GetComponent(type);
                    if (c != null) return c;
                }
            }
            // A key that was never set, or whose asset doesn't fit the type, still gets an object:
            // a new placeholder named after the key's file name, cached per key and type.
            // Resources.Load in Unity gives null for a path it can't find.
            string cacheKey = key + "|" + type.FullName;
            if (placeholders.TryGetValue(cacheKey, out Object cached) && cached) return cached;
            Object made = MakePlaceholder(key, type);
            if (made != null) placeholders[cacheKey] = made;
            return made;
        }

        private static Object MakePlaceholder(string key, Type type) {
            string name = System.IO.Path.GetFileNameWithoutExtension(key.Replace('\\', '/'));
            if (string.IsNullOrEmpty(name)) name = key;
            Object made;
            if (type == typeof(GameObject) || type == typeof(Object)) made = NewPrefab(name);
            else if (typeof(Component).IsAssignableFrom(type)) {
                if (type.IsAbstract) return null;
                return NewPrefab(name).AddComponent(type);
            } else if (type == typeof(Sprite)) {
                var tex = new Texture2D(4, 4) { name = name };
                made = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            } else if (type == typeof(Texture2D) || type == typeof(Texture)) made = new Texture2D(4, 4);
            else if (type == typeof(Material)) made = new Material(Shader.Find("Standard"));
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) made = ScriptableObject.CreateInstance(type);
            else if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract) {
                try { made = (Object)Activator.CreateInstance(type, true); } catch (Exception) { return null; }
            } else return null;
            made.name = name;
            return made;
        }
    }
}
