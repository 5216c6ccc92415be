using System;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TorvoNex.Mode
{
    /// <summary>
    /// Builds the TorvoNex game mode prefab on top of the stock run.
    ///
    /// Clones ClassicRun rather than constructing a mode from nothing, renames it, makes it
    /// pickable and adds the mode's own components.
    ///
    /// The network asset id must be non-zero and identical on host and clients. It is
    /// derived here from a fixed key with an MD5, so every instance of this mod build agrees.
    /// </summary>
    internal static class RunPrefabBuilder
    {
        const string SourceKey = "RoR2/Base/ClassicRun/ClassicRun.prefab";

        static GameObject holder;

        internal static GameObject Prefab { get; private set; }

        internal static IEnumerator Build(RoR2.ContentManagement.ContentPack pack)
        {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(SourceKey);
            while (!handle.IsDone) yield return null;

            if (handle.Status != AsyncOperationStatus.Succeeded || !handle.Result)
            {
                Plugin.Log.LogError($"RunPrefabBuilder: cannot load '{SourceKey}' ({handle.Status}). The mode will not be available.");
                yield break;
            }

            try
            {
                Prefab = Clone(handle.Result);
                pack.gameModePrefabs.Add(new GameObject[] { Prefab });
                Plugin.Log.LogInfo($"RunPrefabBuilder: registered game mode prefab '{Prefab.name}'.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("RunPrefabBuilder: failed to build the run prefab: " + e);
            }
        }

        static GameObject Clone(GameObject source)
        {
            holder = new GameObject("TorvoNex.PrefabHolder");
            // A clone made under an inactive parent stays inactive, so its components do not wake;
            // DontDestroyOnLoad keeps it across scene loads.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject prefab = UnityEngine.Object.Instantiate(source, holder.transform);
            prefab.name = nameof(TorvoNexRun);

            Run run = prefab.GetComponent<Run>();
            if (!run) throw new InvalidOperationException("ClassicRun prefab has no Run component.");

            run.nameToken = TorvoNexRun.NameToken;
            run.userPickable = true;

            prefab.AddComponent<TorvoNexRun>();
            prefab.AddComponent<HcState>();

            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            if (!identity) throw new InvalidOperationException("ClassicRun prefab has no NetworkIdentity.");
            // The key is fixed, so host and clients derive the same id.
            AssignAssetId(identity, "TorvoNex:" + nameof(TorvoNexRun));

            return prefab;
        }

        static void AssignAssetId(NetworkIdentity identity, string key)
        {
            // 128 bits of MD5: the same width as a network asset id.
            byte[] bytes;
            using (MD5 md5 = MD5.Create())
            {
                // The 16 bytes of the MD5 are the 128 bits the id needs.
                bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }

            StringBuilder hex = new StringBuilder(32);
            // Two lowercase hex digits per byte give the 32-digit string NetworkHash128.Parse
            // reads.
            foreach (byte b in bytes) hex.Append(b.ToString("x2"));
            NetworkHash128 id = NetworkHash128.Parse(hex.ToString());

            FieldInfo assetId = typeof(NetworkIdentity).GetField("m_AssetId",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (assetId == null) throw new MissingFieldException("NetworkIdentity.m_AssetId not found.");
            // Set through reflection because the field is private.
            assetId.SetValue(identity, id);

            Plugin.Log.LogInfo($"RunPrefabBuilder: network asset id {id}");
        }
    }
}
