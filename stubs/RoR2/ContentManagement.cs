// Stand-in for the game (RoR2.ContentManagement): only what the plug-in and the start reach.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>Every loaded pack merged; the catalogs index into it.</summary>
        internal static ContentPack all = new ContentPack();

        /// <summary>Runs each provider's three phases to the end, merges the packs and gives the assets their indices.</summary>
        internal static void LoadContent()
        {
            var providers = new List<IContentPackProvider> { new BaseContent() };
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider provider in providers)
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers)
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            all = new ContentPack();
            foreach (ContentPack pack in packs)
                ContentPack.Copy(pack, all);
            for (int i = 0; i < all.itemDefs.Count; i++)
                all.itemDefs[i].itemIndex = (ItemIndex)i;
            for (int i = 0; i < all.buffDefs.Count; i++)
                all.buffDefs[i].buffIndex = (BuffIndex)i;
            PickupCatalog.Build();
            ItemDisplayRuleSet.runtimeDependenciesReady = true;
            System.Console.WriteLine($"[content] {providers.Count} packs: {all.bodyPrefabs.Count} bodies, {all.survivorDefs.Count} survivors, " +
                $"{all.skillDefs.Count} skills, {all.buffDefs.Count} buffs, {all.itemDefs.Count} items");
        }

        /// <summary>
        /// Runs each enumerator to its end within one call and steps into any enumerator it yields.
        /// The game spreads this loading over frames.
        /// </summary>
        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner)
                    Run(inner);
            }
        }
    }

    public class NamedAssetCollection<T> : List<T>
    {
        public void Add(params T[] assets) => AddRange(assets);
    }

    public partial class ContentPack
    {
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        /// <summary>Adds every asset of src to the same collection of dest.</summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            foreach (FieldInfo field in typeof(ContentPack).GetFields())
            {
                if (field.GetValue(src) is IList from)
                {
                    foreach (object asset in from)
                        ((IList)field.GetValue(dest)).Add(asset);
                }
            }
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

        public void ReportProgress(float value) => progress = Mathf.Clamp01(value);
    }

    public partial class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();

        public float progress { get; private set; }

        public void ReportProgress(float value) => progress = Mathf.Clamp01(value);
    }

    public partial class FinalizeAsyncArgs
    {
        public float progress { get; private set; }

        public void ReportProgress(float value) => progress = Mathf.Clamp01(value);
    }
}
