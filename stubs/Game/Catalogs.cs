// Stand-in for RoR2's catalogs filled from content packs (MasterCatalog, SurvivorCatalog, BuffCatalog, EffectCatalog,
// ProjectileCatalog, NetworkSoundEventCatalog, UnlockableCatalog) and their defs (BuffDef, SurvivorDef, UnlockableDef,
// NetworkSoundEventDef): indices are assigned in pack order and looked up by name.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isCooldown;
    }

    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static int buffCount => buffDefs.Length;
        internal static void SetBuffDefs(BuffDef[] defs)
        {
            buffDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => (int)buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName)
        {
            for (int i = 0; i < buffDefs.Length; i++) if (buffDefs[i].name == buffName) return (BuffIndex)i;
            return BuffIndex.None;
        }
    }

    public enum SurvivorIndex { None = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        internal static void SetSurvivorDefs(SurvivorDef[] defs)
        {
            survivorDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i;
        }
        public static SurvivorDef GetSurvivorDef(SurvivorIndex index) => (int)index >= 0 && (int)index < survivorDefs.Length ? survivorDefs[(int)index] : null;
    }

    public static class MasterCatalog
    {
        private static GameObject[] masterPrefabs = Array.Empty<GameObject>();
        internal static void SetMasterPrefabs(GameObject[] prefabs) => masterPrefabs = prefabs;
        public static GameObject FindMasterPrefab(string name) => Array.Find(masterPrefabs, m => m && m.name == name);
    }

    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = Array.Empty<GameObject>();
        internal static void SetProjectilePrefabs(GameObject[] prefabs) => projectilePrefabs = prefabs;
        public static GameObject GetProjectilePrefab(int index) => index >= 0 && index < projectilePrefabs.Length ? projectilePrefabs[index] : null;
        public static int GetProjectileIndex(GameObject projectileObject) =>
            projectileObject ? Array.FindIndex(projectilePrefabs, p => p == projectileObject || p.name == projectileObject.name.Replace("(Clone)", "")) : -1;
    }

    public static class EffectCatalog
    {
        private static EffectDef[] effectDefs = Array.Empty<EffectDef>();
        internal static void SetEffectDefs(EffectDef[] defs)
        {
            effectDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].index = (EffectIndex)i;
        }
        public static EffectDef GetEffectDef(EffectIndex index) => (int)index >= 0 && (int)index < effectDefs.Length ? effectDefs[(int)index] : null;
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index { get; set; } = NetworkSoundEventIndex.Invalid;
        public uint akId { get; set; }
    }

    public static class NetworkSoundEventCatalog
    {
        private static NetworkSoundEventDef[] defs = Array.Empty<NetworkSoundEventDef>();
        internal static void SetNetworkSoundEventDefs(NetworkSoundEventDef[] newDefs)
        {
            defs = newDefs;
            for (int i = 0; i < defs.Length; i++) { defs[i].index = (NetworkSoundEventIndex)i; defs[i].akId = AkSoundEngine.GetIDFromString(defs[i].eventName); }
        }
        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(string eventName) =>
            (NetworkSoundEventIndex)Array.FindIndex(defs, d => d.eventName == eventName);
        public static NetworkSoundEventDef GetNetworkSoundEventDef(NetworkSoundEventIndex index) =>
            (int)index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index) => GetNetworkSoundEventDef(index)?.eventName;
    }

    public enum UnlockableIndex { None = -1 }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        public UnlockableIndex index { get; set; } = UnlockableIndex.None;
    }

    public static class UnlockableCatalog
    {
        private static UnlockableDef[] defs = Array.Empty<UnlockableDef>();
        public static int unlockableCount => defs.Length;
        internal static void SetUnlockableDefs(UnlockableDef[] newDefs)
        {
            defs = newDefs;
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].index = (UnlockableIndex)i;
                if (string.IsNullOrEmpty(defs[i].cachedName)) defs[i].cachedName = defs[i].name;
            }
        }
        public static UnlockableDef GetUnlockableDef(string name) => string.IsNullOrEmpty(name) ? null : Array.Find(defs, d => d.cachedName == name);
        public static UnlockableDef GetUnlockableDef(UnlockableIndex index) => (int)index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }
}
