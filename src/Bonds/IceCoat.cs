/*
 * On Start, every mesh-type renderer under the object gets a glowing ice material in all of its
 * slots, and every child light is tinted ice blue. A quiet shatter effect then plays at the
 * object's position. When spikes is positive, that many needle prefabs are spread evenly over a
 * sphere around the object. The ice material is looked up once and then cached for all instances.
 */
using RoR2;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Bonds {
    /// <summary>
    /// Coats an object in Haku's ice, tints its lights and studs it with spikes.
    /// </summary>
    public class IceCoat : MonoBehaviour {
        /// <summary>
        /// The number of spikes to add. Zero or a negative value adds none.
        /// </summary>
        public int spikes;
        /// <summary>
        /// The spikes sit half of this distance from the center, in world units.
        /// </summary>
        public float spikeLength = 0.5f;

        private static Material glowingIce;

        /// <summary>Haku's glowing ice, found on her effect prefabs; IceDragonLook's
        /// ice when none carries it.</summary>
        private static Material Ice() {
            // The first matching material found on the effect prefabs is cached, ignoring "Solid"
            // and "Needle" variants. When no prefab has one, the fallback is returned without
            // being cached, so later calls scan the prefabs again.
            if (glowingIce) return glowingIce;
            GameObject[] prefabs = { HakuAssets.swallowEffect, HakuAssets.shatterEffect,
                HakuAssets.orbitNeedlePrefab };
            foreach (GameObject p in prefabs) {
                if (!p) continue;
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m && m.name.StartsWith("matHakuIce") && !m.name.Contains("Solid")
                            && !m.name.Contains("Needle"))
                            return glowingIce = m;
            }
            return IceDragonLook.Ice();
        }

        private void Start() {
            Material ice = Ice();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
                // Particle, trail and line renderers keep their own materials. When no ice
                // material exists, no renderer is changed.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !ice)
                    continue;
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                Material[] slots = r.sharedMaterials;
                for (int i = 0; i < slots.Length; i++)
                    slots[i] = ice;
                r.sharedMaterials = slots;
            }
            foreach (Light light in GetComponentsInChildren<Light>())
                light.color = HakuBuffs.ice;
            if (HakuAssets.shatterQuietEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterQuietEffect,
                    new EffectData { origin = transform.position, scale = 1.2f }, false);
            if (spikes <= 0 || !HakuAssets.orbitNeedlePrefab)
                return;
            // An even sphere of points, so the spikes cover the whole mass.
            for (int i = 0; i < spikes; i++) {
                // A Fibonacci sphere: z steps evenly from near 1 to near -1, and theta advances by
                // the golden angle. With 4 spikes, z takes the values 0.75, 0.25, -0.25 and -0.75.
                float z = 1f - 2f * (i + 0.5f) / spikes;
                float r = Mathf.Sqrt(1f - z * z);
                float theta = i * 2.39996f;
                Vector3 outward = new Vector3(Mathf.Cos(theta) * r, z,
                    Mathf.Sin(theta) * r);
                GameObject spike = Instantiate(HakuAssets.orbitNeedlePrefab, transform);
                // Dividing by lossyScale.x cancels the parent's scale, so the offset and size come
                // out in world units. Max guards against a zero scale.
                spike.transform.localPosition = outward * spikeLength * 0.5f
                    / Mathf.Max(0.001f, transform.lossyScale.x);
                spike.transform.rotation = Quaternion.LookRotation(transform.rotation * outward);
                spike.transform.localScale = Vector3.one * (1.6f / Mathf.Max(0.001f,
                    transform.lossyScale.x));
            }
        }
    }
}
