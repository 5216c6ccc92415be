// Stand-in for Unity Addressables (UnityEngine.AddressableAssets, .ResourceManagement.*): loads complete at once, with the registered asset or a blank placeholder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets {
    public static partial class Addressables {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) {
            object asset = StandIn.Engine.LoadAsset(key, typeof(T));
            return new AsyncOperationHandle<T>(asset is T t ? t : default(T), asset is T);
        }
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) {
            IList<IResourceLocation> list = new List<IResourceLocation>();
            if (key != null) list.Add(new ResourceLocationBase(key.ToString(), key.ToString(), "", type ?? typeof(Object)));
            return new AsyncOperationHandle<IList<IResourceLocation>>(list, true);
        }
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null) {
            var prefab = (GameObject)StandIn.Engine.LoadAsset(key, typeof(GameObject));
            GameObject go = prefab ? (parent ? Object.Instantiate(prefab, parent) : Object.Instantiate(prefab)) : null;
            return new AsyncOperationHandle<GameObject>(go, go != null);
        }
        public static void Release<T>(T obj) { }
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
        public static void Release(AsyncOperationHandle handle) { }
        public static bool ReleaseInstance(GameObject instance) { if (instance) Object.Destroy(instance); return true; }
    }

    public partial class AssetReference {
        public AssetReference() { }
        public AssetReference(string guid) { AssetGUID = guid; }
        public string AssetGUID { get; set; }
        public object RuntimeKey => AssetGUID;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
        public AsyncOperationHandle<T> LoadAssetAsync<T>() => Addressables.LoadAssetAsync<T>(AssetGUID);
        public override string ToString() => "[" + AssetGUID + "]";
    }

    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => Addressables.LoadAssetAsync<TObject>(AssetGUID);
    }

    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject> {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations {
    public enum AsyncOperationStatus {
        None = 0,
        Succeeded = 1,
        Failed = 2
    }

    public partial struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>> {
        private readonly TObject m_Result;
        private readonly bool m_Succeeded;
        private readonly bool m_Valid;
        public AsyncOperationHandle(TObject result, bool succeeded) { m_Result = result; m_Succeeded = succeeded; m_Valid = true; }
        public TObject Result => m_Result;
        public bool IsDone => true;
        public float PercentComplete => 1f;
        public AsyncOperationStatus Status => m_Succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public Exception OperationException => m_Succeeded ? null : new Exception("The stand-in has no such asset.");
        public string DebugName => typeof(TObject).Name;
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(m_Result);
        public bool IsValid() => m_Valid;
        public TObject WaitForCompletion() => m_Result;
        public event Action<AsyncOperationHandle<TObject>> Completed { add { value?.Invoke(this); } remove { } }
        public event Action<AsyncOperationHandle> CompletedTypeless { add { value?.Invoke(this); } remove { } }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.m_Result, h.m_Succeeded);
        object IEnumerator.Current => m_Result;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle<TObject> o) => Equals(m_Result, o.m_Result);
        public override bool Equals(object o) => o is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_Result == null ? 0 : m_Result.GetHashCode();
    }

    public partial struct AsyncOperationHandle : IEnumerator {
        private readonly object m_Result;
        private readonly bool m_Succeeded;
        public AsyncOperationHandle(object result, bool succeeded) { m_Result = result; m_Succeeded = succeeded; }
        public object Result => m_Result;
        public bool IsDone => true;
        public float PercentComplete => 1f;
        public AsyncOperationStatus Status => m_Succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public bool IsValid() => true;
        public object WaitForCompletion() => m_Result;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Result is T t ? t : default(T), m_Succeeded);
        public event Action<AsyncOperationHandle> Completed { add { value?.Invoke(this); } remove { } }
        object IEnumerator.Current => m_Result;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations {
    public partial interface IResourceLocation {
        string InternalId { get; }
        string PrimaryKey { get; }
        string ProviderId { get; }
        Type ResourceType { get; }
    }

    public partial class ResourceLocationBase : IResourceLocation {
        public ResourceLocationBase(string name, string id, string providerId, Type type) { PrimaryKey = name; InternalId = id; ProviderId = providerId; ResourceType = type; }
        public string InternalId { get; }
        public string PrimaryKey { get; }
        public string ProviderId { get; }
        public Type ResourceType { get; }
        public override string ToString() => InternalId;
    }
}
