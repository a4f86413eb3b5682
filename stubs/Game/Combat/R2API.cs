// Stand-in for the R2API modules the mod uses: DamageAPI (modded damage types carried from attacks into DamageInfo),
// RecalculateStatsAPI (coefficients applied in CharacterBody.RecalculateStats), PrefabAPI (clones stored as prefabs)
// and TempVisualEffectAPI (an effect object shown on each body while its condition holds).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace R2API
{
    public static class DamageAPI
    {
        public enum ModdedDamageType { }

        private static int reserved;
        private static readonly ConditionalWeakTable<object, HashSet<ModdedDamageType>> carried = new ConditionalWeakTable<object, HashSet<ModdedDamageType>>();

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;

        private static void Add(object holder, ModdedDamageType type) { if (holder != null) carried.GetOrCreateValue(holder).Add(type); }
        private static bool Has(object holder, ModdedDamageType type) => holder != null && carried.TryGetValue(holder, out var set) && set.Contains(type);

        internal static void CopyModdedDamageTypes(object from, object to)
        {
            if (from == null || to == null || !carried.TryGetValue(from, out var set)) return;
            foreach (ModdedDamageType type in set) Add(to, type);
        }

        public static void AddModdedDamageType(this DamageInfo damageInfo, ModdedDamageType type) => Add(damageInfo, type);
        public static void AddModdedDamageType(this BlastAttack blastAttack, ModdedDamageType type) => Add(blastAttack, type);
        public static void AddModdedDamageType(this BulletAttack bulletAttack, ModdedDamageType type) => Add(bulletAttack, type);
        public static bool HasModdedDamageType(this DamageInfo damageInfo, ModdedDamageType type) => Has(damageInfo, type);
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            /// <summary>
            /// This stub carries only these two coefficients. The library's StatHookEventArgs has
            /// many more fields, such as armor, attack speed, health and regeneration terms.
            /// </summary>
            public float moveSpeedReductionMultAdd, damageMultAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Invoke(CharacterBody body, StatHookEventArgs args)
        {
            if (GetStatCoefficients == null) return;
            foreach (StatHookEventHandler handler in GetStatCoefficients.GetInvocationList())
            {
                try { handler(body, args); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }

    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = UnityEngine.Object.Instantiate(g, UnityEngine.Object.PrefabRoot, false);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        /// <summary>
        /// Registering here only adds a NetworkIdentity when one is missing and gives the prefab no
        /// network asset id. The library's registration assigns a unique asset id, so clients can
        /// spawn the clone.
        /// </summary>
        public static void RegisterNetworkPrefab(this GameObject g)
        {
            if (g && !g.GetComponent<UnityEngine.Networking.NetworkIdentity>()) g.AddComponent<UnityEngine.Networking.NetworkIdentity>();
        }
    }

    public static class TempVisualEffectAPI
    {
        public delegate bool EffectCondition(CharacterBody body);

        private class Entry { public GameObject prefab; public EffectCondition condition; public string child; }
        private static readonly List<Entry> entries = new List<Entry>();
        private static readonly ConditionalWeakTable<CharacterBody, Dictionary<Entry, TemporaryVisualEffect>> shown = new ConditionalWeakTable<CharacterBody, Dictionary<Entry, TemporaryVisualEffect>>();

        /// <summary>
        /// useBestFitRadius is ignored in this stub, and the effect always takes body.radius. In
        /// the library, true makes the effect size itself to the body's best-fit radius instead.
        /// </summary>
        public static bool AddTemporaryVisualEffect(GameObject effectPrefab, EffectCondition condition, bool useBestFitRadius = false, string childLocatorOverride = "")
        {
            if (!effectPrefab || condition == null || !effectPrefab.GetComponent<TemporaryVisualEffect>()) return false;
            entries.Add(new Entry { prefab = effectPrefab, condition = condition, child = childLocatorOverride });
            return true;
        }

        // Called by CharacterBody each fixed step: makes the effect on entering the condition, lets it exit on leaving it.
        internal static void UpdateBody(CharacterBody body)
        {
            if (entries.Count == 0) return;
            Dictionary<Entry, TemporaryVisualEffect> effects = shown.GetOrCreateValue(body);
            foreach (Entry entry in entries)
            {
                bool active;
                try { active = entry.condition(body); }
                catch (Exception e) { Debug.LogError(e); active = false; }
                effects.TryGetValue(entry, out TemporaryVisualEffect effect);
                if (active == (bool)effect) continue;
                if (active)
                {
                    effect = UnityEngine.Object.Instantiate(entry.prefab, body.corePosition, Quaternion.identity).GetComponent<TemporaryVisualEffect>();
                    Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                    ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
                    Transform child = !string.IsNullOrEmpty(entry.child) && locator ? locator.FindChild(entry.child) : null;
                    effect.parentTransform = child ? child : body.coreTransform ? body.coreTransform : body.transform;
                    effect.healthComponent = body.healthComponent;
                    effect.radius = body.radius;
                    effect.visualState = TemporaryVisualEffect.VisualState.Enter;
                    effects[entry] = effect;
                }
                else
                {
                    effect.visualState = TemporaryVisualEffect.VisualState.Exit;
                    effects.Remove(entry);
                }
            }
        }
    }
}
