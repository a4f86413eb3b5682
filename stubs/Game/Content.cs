// Stand-in for RoR2.ContentManagement (ContentPack, NamedAssetCollection, IContentPackProvider, ContentManager): the
// providers the plug-ins add are collected at boot, their coroutines run to the end, and the packs fill the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        private readonly Func<TAsset, string> nameGetter;
        private readonly List<TAsset> assets = new List<TAsset>();
        public NamedAssetCollection(Func<TAsset, string> nameGetter) { this.nameGetter = nameGetter; }
        public void Add(TAsset[] newAssets)
        {
            foreach (TAsset asset in newAssets)
            {
                if (asset == null) continue;
                string name = nameGetter(asset);
                if (assets.Exists(a => nameGetter(a) == name)) { Debug.LogError($"Asset name {name} is already registered."); continue; }
                assets.Add(asset);
            }
        }
        public void CopyFrom(NamedAssetCollection<TAsset> other) { assets.Clear(); assets.AddRange(other.assets); }
        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public class ContentPack
    {
        private static string Name(UnityEngine.Object o) => o ? o.name : "";
        public string identifier { get; set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(Name);
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>(Name);
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>(Name);
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>(d => d.prefab ? d.prefab.name : "");
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>(d => d.cachedName ?? Name(d));
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>(Name);
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>(Name);
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>(Name);
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>(t => t.FullName);
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>(d => d.eventName ?? Name(d));
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>(d => d.cachedName ?? Name(d));

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs); dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs); dest.effectDefs.CopyFrom(src.effectDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.buffDefs.CopyFrom(src.buffDefs); dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies); dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.networkSoundEventDefs.CopyFrom(src.networkSoundEventDefs); dest.unlockableDefs.CopyFrom(src.unlockableDefs);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// ReportProgress has an empty body in this stub and these args carry no other data. The
        /// game uses these reports to advance its loading progress.
        /// </summary>
        public void ReportProgress(float value) { }
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output { get; } = new ContentPack();
        public void ReportProgress(float value) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float value) { }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        private static readonly List<ContentPack> loaded = new List<ContentPack>();

        private static void Drain(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }

        internal static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => { if (p != null && !providers.Contains(p)) providers.Add(p); });
            loaded.Clear();
            foreach (IContentPackProvider p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(p.GenerateContentPackAsync(args));
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = p.identifier;
                loaded.Add(args.output);
            }
            foreach (IContentPackProvider p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
            FillCatalogs();
        }

        private static T[] All<T>(Func<ContentPack, NamedAssetCollection<T>> pick)
        {
            var all = new List<T>();
            foreach (ContentPack pack in loaded) all.AddRange(pick(pack));
            return all.ToArray();
        }

        private static IEnumerable<T> StockStatics<T>(string nestedClass) where T : UnityEngine.Object
        {
            Type holder = typeof(ContentManager).Assembly.GetType("RoR2.RoR2Content+" + nestedClass);
            if (holder == null) yield break;
            foreach (FieldInfo f in holder.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (typeof(T).IsAssignableFrom(f.FieldType) && f.GetValue(null) is T value && value) yield return value;
        }

        /// <summary>
        /// Only bodies, masters, buffs, network sound events, unlockables and survivors reach a
        /// catalog here. Projectile prefabs, effect defs, skill defs, skill families and entity
        /// state types are collected but never registered. The game registers all of these in their
        /// own catalogs.
        /// </summary>
        internal static void FillCatalogs()
        {
            GameHost.RegisterContentBodies(All(p => p.bodyPrefabs));
            MasterCatalog.SetMasterPrefabs(All(p => p.masterPrefabs));
            var buffs = new List<BuffDef>(StockStatics<BuffDef>("Buffs"));
            foreach (BuffDef b in All(p => p.buffDefs)) if (!buffs.Contains(b)) buffs.Add(b);
            BuffCatalog.SetBuffDefs(buffs.ToArray());
            NetworkSoundEventCatalog.SetNetworkSoundEventDefs(All(p => p.networkSoundEventDefs));
            UnlockableCatalog.SetUnlockableDefs(All(p => p.unlockableDefs));
            SurvivorCatalog.SetSurvivorDefs(All(p => p.survivorDefs));
        }
    }
}
