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
        /// <summary>
        /// Any non-null key gets one location, whether or not an asset is registered under it,
        /// while Addressables gives an empty list for a key it does not know.
        /// </summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) {
            IList<IResourceLocation> list = new List<IResourceLocation>();
            if (key != null) list.Add(new ResourceLocationBase(key.ToString(), key.ToString(), "", type ?? typeof(Object)));
            return new AsyncOperationHandle<IList<IResourceLocation>>(list, true);
        }
        /// <summary>
        /// Does nothing here, while Addressables releases the handle and lowers the reference count
        /// of the loaded asset.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
    }

    public partial class AssetReference {
        public AssetReference() { }
        public string AssetGUID { get; set; }
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
        public override string ToString() => "[" + AssetGUID + "]";
    }

    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations {
    public enum AsyncOperationStatus {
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
        public AsyncOperationStatus Status => m_Succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public bool IsValid() => m_Valid;
        public TObject WaitForCompletion() => m_Result;
        object IEnumerator.Current => m_Result;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle<TObject> o) => Equals(m_Result, o.m_Result);
        public override bool Equals(object o) => o is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_Result == null ? 0 : m_Result.GetHashCode();
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations {
    public partial interface IResourceLocation { }

    public partial class ResourceLocationBase : IResourceLocation {
        public ResourceLocationBase(string name, string id, string providerId, Type type) { PrimaryKey = name; InternalId = id; ProviderId = providerId; ResourceType = type; }
        public string InternalId { get; }
        public string PrimaryKey { get; }
        public string ProviderId { get; }
        public Type ResourceType { get; }
        public override string ToString() => InternalId;
    }
}
