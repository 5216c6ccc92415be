// Stand-in for Unity (UnityEngine): Object, its lifetime (Destroy, Instantiate, "== null") and lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public partial class Object {
        private static int nextInstanceId;
        private string m_Name = "";
        internal int instanceId;
        internal bool isDestroyed;
        internal bool destroyQueued;

        public Object() {
            instanceId = ++nextInstanceId;
            if (!(this is GameObject) && !(this is Component)) StandIn.Engine.RegisterAsset(this);
        }

        public string name {
            get {
                if (this is Component c) return c.m_GameObject != null ? c.m_GameObject.m_Name : "";
                return m_Name;
            }
            set {
                if (this is Component c) { if (c.m_GameObject != null) c.m_GameObject.m_Name = value ?? ""; return; }
                m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) {
            if (other is Object o) return ReferenceEquals(this, o);
            return other == null && isDestroyed;
        }
        public override string ToString() => isDestroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !(o is null) && !o.isDestroyed;
        public static bool operator ==(Object a, Object b) {
            bool an = a is null || a.isDestroyed, bn = b is null || b.isDestroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // A copy of an asset (not a GameObject or Component) for Instantiate.
        internal virtual Object CloneAsset() {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.isDestroyed = false;
            copy.destroyQueued = false;
            StandIn.Engine.RegisterAsset(copy);
            return copy;
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { StandIn.Engine.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { StandIn.Engine.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            root.gameObject.m_Scene = StandIn.Engine.DontDestroyOnLoadScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandIn.Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandIn.Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandIn.Engine.Clone(original, null, true, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(StandIn.Engine.FindObjects(typeof(T), false));

        internal static T[] ToArray<T>(List<Object> list) where T : Object {
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++) result[i] = (T)list[i];
            return result;
        }
    }

    [Flags]
    public enum HideFlags {
        /// <summary>
        /// Only these two of Unity's flags are declared; they carry Unity's values.
        /// </summary>
        DontSave = 52,
        HideAndDontSave = 61
    }

    public partial class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Engine.Invoke(so, "Awake");
            StandIn.Engine.Invoke(so, "OnEnable");
            return so;
        }
    }

    public static partial class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.ToArray<T>(StandIn.Engine.FindAll(typeof(T)));
        public static T Load<T>(string path) where T : Object => (T)StandIn.Engine.LoadAsset(path, typeof(T));
    }

    public partial class YieldInstruction { }

    public partial class AsyncOperation : YieldInstruction { }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class RequireComponent : Attribute {
        /// <summary>
        /// Unity's RequireComponent takes its types through constructors with one to three
        /// arguments. This stub has no such constructors, so the types can only be given as named
        /// fields.
        /// </summary>
        public Type m_Type0, m_Type1, m_Type2;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrder : Attribute {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
