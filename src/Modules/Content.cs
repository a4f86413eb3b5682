/*
 * Collects everything the mod creates into static lists during setup and hands it over as one
 * content pack. The Add and CreateAndAdd helpers only append, and Register subscribes to content
 * collection. ContentPacks copies each list into its pack in LoadStaticContentAsync, then into the
 * game's output in GenerateContentPackAsync, and applies Language in FinalizeAsync. Only additions
 * made before the game loads static content reach the pack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace HakuMod.Modules
{
    // Everything the mod adds, handed to the game as one content pack.
    public static class Content
    {
        /// <summary>
        /// Filled by the Add helpers and read once, as arrays, when the pack loads.
        /// </summary>
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static readonly List<Type> entityStates = new List<Type>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        internal static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();
        internal static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();

        // hands the pack to the game when it collects content
        public static void Register()
        {
            // A new provider is made each time the game collects providers; each Register call
            // subscribes one more handler.
            ContentManager.collectContentPackProviders += add => add(new ContentPacks());
        }

        public static void AddBody(GameObject prefab) => bodyPrefabs.Add(prefab);
        public static void AddMaster(GameObject prefab) => masterPrefabs.Add(prefab);
        public static void AddProjectilePrefab(GameObject prefab) => projectilePrefabs.Add(prefab);
        public static void AddSurvivor(SurvivorDef survivor) => survivorDefs.Add(survivor);
        public static void AddSkillDef(SkillDef def) => skillDefs.Add(def);
        public static void AddSkillFamily(SkillFamily family) => skillFamilies.Add(family);

        public static void AddEntityState(Type state)
        {
            // Only entity states are de-duplicated: adding the same type twice keeps one entry,
            // while the other lists accept repeats.
            if (!entityStates.Contains(state)) entityStates.Add(state);
        }

        public static BuffDef CreateAndAddBuff(string name, Sprite icon, Color color, bool canStack, bool isDebuff)
        {
            // Created and queued in one step; the caller keeps the returned def to apply or check
            // the buff.
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = icon;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            buffDefs.Add(buff);
            return buff;
        }

        public static void CreateAndAddEffectDef(GameObject effect)
        {
            // The EffectDef wraps the prefab as given; the prefab itself isn't changed here.
            effectDefs.Add(new EffectDef(effect));
        }

        public static NetworkSounds CreateAndAddNetworkSounds(string eventName)
        {
            NetworkSounds sound = ScriptableObject.CreateInstance<NetworkSounds>();
            // The asset name and the sound event name are the same string.
            sound.name = eventName;
            sound.eventName = eventName;
            networkSoundEventDefs.Add(sound);
            return sound;
        }

        public static UnlockableDef CreateAndAddUnlockableDef(string identifier, string nameToken, Sprite icon)
        {
            UnlockableDef unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            // The identifier becomes cachedName; the returned def is what a survivor's
            // characterUnlockableDef can hold.
            unlockable.cachedName = identifier;
            unlockable.nameToken = nameToken;
            unlockable.achievementIcon = icon;
            unlockableDefs.Add(unlockable);
            return unlockable;
        }
    }

    // A sound event played by index on every client; the catalog sets its index when the pack loads.
    public class NetworkSounds : NetworkSoundEventDef
    {
    }

    internal class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// One pack per provider, filled in LoadStaticContentAsync and copied out later.
        /// </summary>
        private readonly ContentPack contentPack = new ContentPack();

        public string identifier => HakuPlugin.GUID;

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;
            // ToArray takes a snapshot, so later additions to the lists aren't in this pack.
            contentPack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(Content.masterPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(Content.survivorDefs.ToArray());
            contentPack.skillDefs.Add(Content.skillDefs.ToArray());
            contentPack.skillFamilies.Add(Content.skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(Content.entityStates.ToArray());
            contentPack.buffDefs.Add(Content.buffDefs.ToArray());
            contentPack.effectDefs.Add(Content.effectDefs.ToArray());
            contentPack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());
            contentPack.unlockableDefs.Add(Content.unlockableDefs.ToArray());
            // All work is done in one step, so progress goes straight to complete.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Relies on LoadStaticContentAsync having filled the pack that is copied into the
            // game's output.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            // the game's languages exist by now
            Language.Apply();
            args.ReportProgress(1f);
            yield break;
        }
    }
}
