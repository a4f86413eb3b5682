// Stand-in for RoR2's catalogs filled from content packs (MasterCatalog, SurvivorCatalog, BuffCatalog,
// NetworkSoundEventCatalog, UnlockableCatalog) and their defs (BuffDef, SurvivorDef, UnlockableDef,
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
    }

    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = Array.Empty<BuffDef>();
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
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        internal static void SetSurvivorDefs(SurvivorDef[] defs) => survivorDefs = defs;
    }

    public static class MasterCatalog
    {
        private static GameObject[] masterPrefabs = Array.Empty<GameObject>();
        internal static void SetMasterPrefabs(GameObject[] prefabs) => masterPrefabs = prefabs;
        public static GameObject FindMasterPrefab(string name) => Array.Find(masterPrefabs, m => m && m.name == name);
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index { get; set; } = NetworkSoundEventIndex.Invalid;
    }

    public static class NetworkSoundEventCatalog
    {
        private static NetworkSoundEventDef[] defs = Array.Empty<NetworkSoundEventDef>();
        internal static void SetNetworkSoundEventDefs(NetworkSoundEventDef[] newDefs)
        {
            defs = newDefs;
            for (int i = 0; i < defs.Length; i++) defs[i].index = (NetworkSoundEventIndex)i;
        }
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index) =>
            (int)index >= 0 && (int)index < defs.Length ? defs[(int)index].eventName : null;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
    }

    public static class UnlockableCatalog
    {
        private static UnlockableDef[] defs = Array.Empty<UnlockableDef>();
        internal static void SetUnlockableDefs(UnlockableDef[] newDefs)
        {
            defs = newDefs;
            foreach (UnlockableDef def in defs) if (string.IsNullOrEmpty(def.cachedName)) def.cachedName = def.name;
        }
        public static UnlockableDef GetUnlockableDef(string name) => string.IsNullOrEmpty(name) ? null : Array.Find(defs, d => d.cachedName == name);
    }
}
