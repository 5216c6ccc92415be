// Stand-in for Risk of Rain 2 (RoR2.ContentManagement): content packs, their providers and the content manager.
// Boot API: ContentManager.CollectProviders() raises collectContentPackProviders and returns the providers.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public partial class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        private readonly List<TAsset> assets = new List<TAsset>();

        public void Add(TAsset asset) {
            assets.Add(asset);
        }

        public void Add(TAsset[] newAssets) {
            if (newAssets != null) assets.AddRange(newAssets);
        }

        public void CopyFrom(NamedAssetCollection<TAsset> other) {
            assets.Clear();
            if (other != null) assets.AddRange(other.assets);
        }

        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ContentPack
    {
        private string _identifier = "";

        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> gameModePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EliteDef> eliteDefs = new NamedAssetCollection<EliteDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<GameEndingDef> gameEndingDefs = new NamedAssetCollection<GameEndingDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest) {
            if (src == null || dest == null) return;
            dest._identifier = src._identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.gameModePrefabs.CopyFrom(src.gameModePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.equipmentDefs.CopyFrom(src.equipmentDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.eliteDefs.CopyFrom(src.eliteDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.gameEndingDefs.CopyFrom(src.gameEndingDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public partial interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public partial class LoadStaticContentAsyncArgs
    {
        public float progress { get; private set; }

        public void ReportProgress(float newProgress) {
            progress = newProgress;
        }
    }

    public partial class GetContentPackAsyncArgs
    {
        public ContentPack output;
        public float progress { get; private set; }

        public void ReportProgress(float newProgress) {
            progress = newProgress;
        }
    }

    public partial class FinalizeAsyncArgs
    {
        public float progress { get; private set; }

        public void ReportProgress(float newProgress) {
            progress = newProgress;
        }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>
        /// Only gathers the providers that handlers pass to the delegate, dropping nulls, and runs
        /// none of their LoadStaticContentAsync, GenerateContentPackAsync or FinalizeAsync
        /// coroutines. The game's content manager drives those steps and merges the packs they
        /// produce.
        /// </summary>
        public static List<IContentPackProvider> CollectProviders() {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(provider => {
                if (provider != null) providers.Add(provider);
            });
            return providers;
        }
    }
}
