// Stand-in for Unity (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public partial class GameObject : Object {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Scene;
        internal bool m_IsAsset;

        public GameObject() : this("New Game Object") {
        }
        public GameObject(string name) : this(name, typeof(Transform), null, StandIn.Engine.ActiveSceneHandle) {
        }
        public GameObject(string name, params Type[] components) : this(name, PickTransform(components), components, StandIn.Engine.ActiveSceneHandle) {
        }
        internal GameObject(string name, Type transformType, Type[] components, int scene) {
            this.name = name;
            m_Scene = scene;
            var t = (Transform)Activator.CreateInstance(transformType ?? typeof(Transform), true);
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            StandIn.Engine.RegisterGameObject(this);
            if (components != null)
                foreach (Type type in components)
                    if (type != null && !typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        private static Type PickTransform(Type[] components) {
            if (components != null)
                foreach (Type type in components)
                    if (type != null && typeof(Transform).IsAssignableFrom(type)) return type;
            return typeof(Transform);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !isDestroyed && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(Root().m_Scene);
        public ulong sceneCullingMask => 0;

        internal GameObject Root() {
            Transform t = m_Transform;
            while (!(t.m_Parent is null)) t = t.m_Parent;
            return t.m_GameObject;
        }
        internal bool Live => !isDestroyed && activeInHierarchy && Root().m_Scene != 0;

        public void SetActive(bool value) {
            if (m_ActiveSelf == value || isDestroyed) return;
            bool wasLive = Live;
            m_ActiveSelf = value;
            StandIn.Engine.LiveChanged(this, wasLive);
        }

        public bool CompareTag(string t) => tag == t;

        public Component AddComponent(Type componentType) => StandIn.Engine.AddComponent(this, componentType);
        public T AddComponent<T>() where T : Component => (T)StandIn.Engine.AddComponent(this, typeof(T));

        public Component GetComponent(Type type) {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.isDestroyed) return c;
            return null;
        }
        public T GetComponent<T>() {
            foreach (Component c in m_Components) if (c is T t && !c.isDestroyed) return t;
            return default(T);
        }
        public Component GetComponent(string type) {
            foreach (Component c in m_Components) if (c.GetType().Name == type && !c.isDestroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t && !c.isDestroyed) results.Add(t);
        }
        public Component[] GetComponents(Type type) {
            var list = new List<Component>();
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.isDestroyed) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) {
            foreach (T t in StandIn.Engine.InChildren<T>(this, includeInactive)) return t;
            return default(T);
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) {
            foreach (Component c in StandIn.Engine.InChildren<Component>(this, includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => StandIn.Engine.InChildren<T>(this, false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => StandIn.Engine.InChildren<T>(this, includeInactive).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(StandIn.Engine.InChildren<T>(this, false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(StandIn.Engine.InChildren<T>(this, includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) {
            var list = new List<Component>();
            foreach (Component c in StandIn.Engine.InChildren<Component>(this, includeInactive)) if (type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) {
            foreach (T t in StandIn.Engine.InParent<T>(this, includeInactive)) return t;
            return default(T);
        }
        public Component GetComponentInParent(Type type) {
            foreach (Component c in StandIn.Engine.InParent<Component>(this, false)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInParent<T>() => StandIn.Engine.InParent<T>(this, false).ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive) => StandIn.Engine.InParent<T>(this, includeInactive).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(StandIn.Engine.InParent<T>(this, includeInactive)); }

        public void SendMessage(string methodName) { foreach (Component c in m_Components.ToArray()) StandIn.Engine.Invoke(c, methodName); }
        public void SendMessage(string methodName, object value) { foreach (Component c in m_Components.ToArray()) StandIn.Engine.Invoke(c, methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { SendMessage(methodName, value); }
        public void BroadcastMessage(string methodName) { foreach (Component c in StandIn.Engine.InChildren<Component>(this, false)) StandIn.Engine.Invoke(c, methodName); }

        public static GameObject Find(string name) => StandIn.Engine.FindGameObject(name);
        public static GameObject FindWithTag(string tag) {
            foreach (GameObject go in StandIn.Engine.LiveGameObjects()) if (go.tag == tag) return go;
            return null;
        }
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) {
            var list = new List<GameObject>();
            foreach (GameObject go in StandIn.Engine.LiveGameObjects()) if (go.tag == tag) list.Add(go);
            return list.ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public enum PrimitiveType {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public enum SendMessageOptions {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public partial class Component : Object {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnabledCalled;
        internal int m_Sequence;
        internal List<Coroutine> m_Coroutines;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.tag == t;

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) { m_GameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) { m_GameObject.GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_GameObject.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) { m_GameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }
        public void BroadcastMessage(string methodName) { m_GameObject.BroadcastMessage(methodName); }
    }

    public partial class Behaviour : Component {
        internal bool m_Enabled = true;
        public bool enabled {
            get => m_Enabled;
            set {
                if (m_Enabled == value) return;
                m_Enabled = value;
                StandIn.Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !isDestroyed && m_GameObject != null && m_GameObject.Live; // a prefab's components never got OnEnable
    }

    public partial class MonoBehaviour : Behaviour {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Engine.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) {
            var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { StandIn.Engine.StopCoroutine(this, routine, null); }
        public void StopCoroutine(IEnumerator routine) { StandIn.Engine.StopCoroutine(this, null, routine); }
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines() { StandIn.Engine.StopAllCoroutines(this); }

        public void Invoke(string methodName, float time) { StandIn.Engine.ScheduleInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { StandIn.Engine.ScheduleInvoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { StandIn.Engine.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { StandIn.Engine.CancelInvoke(this, methodName); }
        public bool IsInvoking() => StandIn.Engine.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => StandIn.Engine.IsInvoking(this, methodName);

        public static void print(object message) { Debug.Log(message); }
    }

    public partial class Coroutine : YieldInstruction {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator root;
        internal object waiting;
        internal float waitUntil;
        internal bool waitRealtime;
        internal bool done;
        internal int frame;
    }

    public partial class WaitForSeconds : YieldInstruction {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction {
        private float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting {
            get {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public partial class WaitForEndOfFrame : YieldInstruction {
    }

    public partial class WaitForFixedUpdate : YieldInstruction {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitUntil : CustomYieldInstruction {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public partial class WaitWhile : CustomYieldInstruction {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
}
