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
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { StandIn.Engine.DestroyNow(obj); }
        public static void DestroyObject(Object obj) { Destroy(obj, 0f); }

        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            root.gameObject.m_Scene = StandIn.Engine.DontDestroyOnLoadScene;
        }

        public static Object Instantiate(Object original) => StandIn.Engine.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => StandIn.Engine.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => StandIn.Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => StandIn.Engine.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => StandIn.Engine.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandIn.Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandIn.Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandIn.Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StandIn.Engine.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object {
            foreach (Object o in StandIn.Engine.FindObjects(typeof(T), false)) return (T)o;
            return null;
        }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object {
            foreach (Object o in StandIn.Engine.FindObjects(typeof(T), includeInactive)) return (T)o;
            return null;
        }
        public static Object FindObjectOfType(Type type) {
            foreach (Object o in StandIn.Engine.FindObjects(type, false)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(StandIn.Engine.FindObjects(typeof(T), false));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => ToArray<T>(StandIn.Engine.FindObjects(typeof(T), includeInactive));
        public static Object[] FindObjectsOfType(Type type) => ToArray<Object>(StandIn.Engine.FindObjects(type, false));
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        internal static T[] ToArray<T>(List<Object> list) where T : Object {
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++) result[i] = (T)list[i];
            return result;
        }
    }

    [Flags]
    public enum HideFlags {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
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
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.ToArray<Object>(StandIn.Engine.FindAll(type));
        public static T Load<T>(string path) where T : Object => (T)StandIn.Engine.LoadAsset(path, typeof(T));
        public static Object Load(string path) => StandIn.Engine.LoadAsset(path, typeof(GameObject));
        public static Object Load(string path, Type type) => StandIn.Engine.LoadAsset(path, type);
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)StandIn.Engine.LoadAsset(path, typeof(T));
        public static void UnloadAsset(Object asset) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public partial class YieldInstruction {
    }

    public partial class AsyncOperation : YieldInstruction {
        public bool isDone => true;
        public float progress => 1f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class SerializeField : Attribute {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class HideInInspector : Attribute {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class TooltipAttribute : Attribute {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class RangeAttribute : Attribute {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class HeaderAttribute : Attribute {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class RequireComponent : Attribute {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type type) { m_Type0 = type; }
        public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
        public RequireComponent(Type type, Type type2, Type type3) { m_Type0 = type; m_Type1 = type2; m_Type2 = type3; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class DisallowMultipleComponent : Attribute {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class ExecuteAlways : Attribute {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class ExecuteInEditMode : Attribute {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrder : Attribute {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
