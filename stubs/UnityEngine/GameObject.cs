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
        /// <summary>
        /// Any int is stored here, while Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws for a tag that is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !isDestroyed && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(Root().m_Scene);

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
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t && !c.isDestroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) {
            foreach (T t in StandIn.Engine.InChildren<T>(this, includeInactive)) return t;
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() => StandIn.Engine.InChildren<T>(this, false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => StandIn.Engine.InChildren<T>(this, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) {
            foreach (T t in StandIn.Engine.InParent<T>(this, includeInactive)) return t;
            return default(T);
        }

        public static GameObject Find(string name) => StandIn.Engine.FindGameObject(name);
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

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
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
        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Engine.StartCoroutine(this, routine);
    }

    public partial class Coroutine : YieldInstruction {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator root;
        internal object waiting;
        internal float waitUntil;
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

    public partial class WaitForEndOfFrame : YieldInstruction { }

    public partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
}
