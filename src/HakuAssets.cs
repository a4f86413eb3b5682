/*
 * Builds every shared sound, material, prefab, effect and projectile for Haku from one asset
 * bundle and publishes them as static fields. Init stores the bundle first, because each loader
 * reads the static bundle field. It then registers the network sounds, loads the ghost material,
 * and creates the prefabs, effects and projectiles in that order. A missing asset is logged and
 * leaves its field null, and each later step checks for null before modifying anything, so one
 * failed load does not stop the rest. Projectiles start as a clone of a vanilla knife projectile
 * that is stripped down to a stationary networked shell.
 */
using System.Linq;
using System.Reflection;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HakuMod.Survivors.Haku
{
    /// <summary>
    ///     Shared loaded assets and creation code.
    ///
    ///     The Init function creates the networked sounds, loads the materials
    ///     (e.g. the ghost material) and creates the prefabs, effects and projectiles
    ///     from the asset bundle.
    /// </summary>
    public static class HakuAssets
    {
        // Effects
        public static GameObject mirrorPrefab, clonePrefab, orbitNeedlePrefab, domeFloorPrefab, chillPrefab;
        /// <summary>
        /// Each of these remains null if its bundle asset failed to load.
        /// </summary>
        public static GameObject hitSparkEffect, senbonEffect, iceNeedleEffect, swallowEffect, dashEffect,
            shatterEffect, shatterQuietEffect, sensatsuEffect, mirrorRiseEffect, rippleEffect, mistEffect,
            sealFlashEffect;

        // Projectiles
        public static GameObject mirrorProjectile, domeProjectile;

        // Materials
        public static Material ghostMaterial;

        // Networked sounds
        public static NetworkSounds senbonHitSound, shatterSound, waterHitSound, flashSound;

        
        /// <summary>
        /// Set by Init; LoadPrefab, LoadMaterial and LoadEffect dereference it, so they must not
        /// run before Init.
        /// </summary>
        internal static AssetBundle bundle;

        /// <summary>
        ///     Create the final asset components from our asset bundle once it's loaded.
        /// </summary>
        public static void Init(AssetBundle assetBundle)
        {
            // Must precede the Create calls below, which all load through this field.
            bundle = assetBundle;

            senbonHitSound = Content.CreateAndAddNetworkSounds(HakuSounds.senbonHit);
            shatterSound = Content.CreateAndAddNetworkSounds(HakuSounds.shatter);
            waterHitSound = Content.CreateAndAddNetworkSounds(HakuSounds.waterHit);
            flashSound = Content.CreateAndAddNetworkSounds(HakuSounds.flash);

            ghostMaterial = LoadMaterial("matHakuGhost");
            CreatePrefabs();
            CreateEffects();
            CreateProjectiles();
        }

        private static void CreatePrefabs()
        {
            mirrorPrefab = LoadPrefab("HakuMirror");
            clonePrefab = LoadPrefab("mdlHakuClone");
            orbitNeedlePrefab = LoadPrefab("HakuOrbitNeedle");
            domeFloorPrefab = LoadPrefab("HakuDomeFloor");
            chillPrefab = LoadPrefab("HakuChill");
            // The chill prefab becomes a temporary visual effect shown while a body carries the
            // chill buff. Its DestroyOnTimer starts disabled and is listed as the only exit
            // component, so the 0.6 s countdown begins only when the effect ends. The condition
            // checks HakuBuffs.chillBuff at call time, so it still works if buffs are created
            // after this.
            if (chillPrefab)
            {
                TemporaryVisualEffect temp = chillPrefab.AddComponent<TemporaryVisualEffect>();
                temp.visualTransform = chillPrefab.transform;
                DestroyOnTimer timer = chillPrefab.AddComponent<DestroyOnTimer>();
                timer.duration = 0.6f;
                timer.enabled = false;
                temp.enterComponents = new MonoBehaviour[0];
                temp.exitComponents = new MonoBehaviour[] {timer};
                TempVisualEffectAPI.AddTemporaryVisualEffect(
                    chillPrefab,
                    delegate(CharacterBody body) {return body && HakuBuffs.chillBuff && body.HasBuff(HakuBuffs.chillBuff);},
                    true
                );
            }
        }

        private static void CreateEffects()
        {
            hitSparkEffect = LoadEffect("HakuHitSpark", 0.8f);
            if (hitSparkEffect)
                LightFade.AddTo(hitSparkEffect, 0.2f);

            // Flight effects live 2 s and get a ShotFlight component. They are not snapped to a
            // referenced transform, so they keep their spawn position.
            senbonEffect = LoadFlight("HakuSenbon");
            iceNeedleEffect = LoadFlight("HakuIceNeedle");
            swallowEffect = LoadFlight("HakuSwallow");
            dashEffect = LoadFlight("HakuDash");

            shatterEffect = LoadScaledEffect("HakuShatter", 1.4f, HakuSounds.shatter);
            if (shatterEffect)
            {
                LightFade.AddTo(shatterEffect, 0.4f);
                // The quiet variant is a non-networked clone of the shatter effect with its sound
                // cleared, registered as its own effect def. It is only made when the shatter
                // effect loaded, so otherwise it stays null.
                shatterQuietEffect = PrefabAPI.InstantiateClone(shatterEffect, "HakuShatterQuiet", false);
                shatterQuietEffect.GetComponent<EffectComponent>().soundName = "";
                Content.CreateAndAddEffectDef(shatterQuietEffect);
            }

            sensatsuEffect = LoadScaledEffect("HakuSensatsu", 1.4f);
            if (sensatsuEffect)
            {
                LightFade.AddTo(sensatsuEffect, 0.9f);
            }

            mirrorRiseEffect = LoadScaledEffect("HakuMirrorRise", 1.4f);
            if (mirrorRiseEffect)
            {
                LightFade.AddTo(mirrorRiseEffect, 0.8f);
            }

            rippleEffect = LoadScaledEffect("HakuRipple", 0.8f);
            if (rippleEffect)
            {
                LightFade.AddTo(rippleEffect, 0.5f);
            }
            // Unlike its neighbours, the mist effect gets no LightFade.
            mistEffect = LoadScaledEffect("HakuMist", 5f);

            sealFlashEffect = LoadEffect("HakuSealFlash", 0.6f);
            if (sealFlashEffect)
            {
                LightFade.AddTo(sealFlashEffect, 0.3f);
            }
        }

        private static GameObject LoadFlight(string name)
        {
            GameObject effect = LoadEffect(name, 2);
            if (!effect) return null;
            effect.AddComponent<ShotFlight>();
            effect.GetComponent<EffectComponent>().positionAtReferencedTransform = false;
            return effect;
        }

        private static void CreateProjectiles()
        {
            // Components and the interact trigger are added before registration, so the registered
            // prefab already carries them.
            mirrorProjectile = StandingProjectile("HakuMirrorProjectile");
            if (mirrorProjectile)
            {
                mirrorProjectile.AddComponent<IceMirror>();
                AddInteract(mirrorProjectile, new(0, 1.6f, 0), 1.3f);
                Content.AddProjectilePrefab(mirrorProjectile);
            }

            domeProjectile = StandingProjectile("HakuDomeProjectile");
            if (domeProjectile)
            {
                domeProjectile.AddComponent<MirrorDome>();
                Content.AddProjectilePrefab(domeProjectile);
            }
        }

        /// <summary>
        /// Clones a vanilla projectile to keep its projectile controller and network components.
        /// The Addressables load blocks until complete, and a failed load returns null.
        /// </summary>
        private static GameObject StandingProjectile(string name)
        {
            GameObject prefab = LoadVanillaAsset<GameObject>(
                RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Bandit2.Bandit2ShivProjectile_prefab);
            if (!prefab) return null;
            GameObject projectile = PrefabAPI.InstantiateClone(prefab, name, true);

            Log.Info($"{name}: the knife's scale was {projectile.transform.localScale}");
            // Resets the inherited scale to one.
            projectile.transform.localScale = Vector3.one;

            // Destroy all components related to projectile simulation or visuals.
            DestroyAll<ProjectileSingleTargetImpact>(projectile);
            DestroyAll<ProjectileImpactExplosion>(projectile);
            DestroyAll<ProjectileStickOnImpact>(projectile);
            DestroyAll<ProjectileDotZone>(projectile);
            DestroyAll<ProjectileSimple>(projectile);
            DestroyAll<ProjectileSteerTowardTarget>(projectile);
            DestroyAll<ProjectileDirectionalTargetFinder>(projectile);
            // Removal reaches inactive children too, because DestroyAll searches with
            // includeInactive.
            DestroyAll<Collider>(projectile);

            // Logged before stripping, so the log shows the knife's original hierarchy.
            LogHierarchy(projectile.transform, "");
            // ToArray snapshots the children first, because destroying while iterating the live
            // transform would change the collection under the loop.
            foreach (Transform transform in projectile.transform.Cast<Transform>().ToArray())
                Object.DestroyImmediate(transform.gameObject, true);
            // With the children gone, these passes clear what remains on the root object itself.
            DestroyAll<ParticleSystem>(projectile);
            DestroyAll<Renderer>(projectile);
            DestroyAll<Light>(projectile);

            Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                // Kinematic with no gravity, so the projectile stays where it is placed.
                rigidbody.isKinematic = true;
                rigidbody.useGravity = false;
            }

            ProjectileNetworkTransform network = projectile.GetComponent<ProjectileNetworkTransform>();
            if (network)
            {
                network.allowClientsideCollision = true;
            }
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.ghostPrefab = null;
                // Whichever of the two field names the controller exposes is set. If neither
                // exists, only ghostPrefab is cleared.
                FieldInfo address = typeof(ProjectileController).GetField("ghostPrefabAddress") ?? typeof(ProjectileController).GetField("ghostPrefabReference");
                if (address != null)
                    address.SetValue(controller, new AssetReferenceT<GameObject>(string.Empty));
                controller.procCoefficient = 1f;
                controller.startSound = "";
                controller.flightSoundLoop = null;
                controller.allowPrediction = false;
            }

            return projectile;
        }

        internal static void AddInteract(GameObject owner, Vector3 localPosition, float radius)
        {
            // The trigger sits on the pickups layer, and its EntityLocator points back to the
            // owner, so an interaction that hits this sphere resolves to the owning projectile.
            GameObject interactable = new("Interact")
            {
                layer = LayerIndex.pickups.intVal
            };
            interactable.transform.SetParent(owner.transform, false);
            interactable.transform.localPosition = localPosition;
            SphereCollider c = interactable.AddComponent<SphereCollider>();
            c.isTrigger = true;
            c.radius = radius;
            interactable.AddComponent<EntityLocator>().entity = owner;
        }

        private static void LogHierarchy(Transform transform, string indent)
        {
            // Recurses with two more spaces of indent per level. The Where filter drops component
            // entries that evaluate as null.
            Log.Info("[StandingProjectile] " + indent + transform.name + ": " + string.Join(", ",
                transform.GetComponents<Component>().Where(c => c).Select(c => c.GetType().Name)));
            foreach (Transform child in transform) LogHierarchy(child, indent + "  ");
        }

        /// <summary>
        /// Includes inactive objects, so disabled children are stripped too.
        /// </summary>
        private static void DestroyAll<T>(GameObject prefab)
            where T : Component
        {
            foreach (T c in prefab.GetComponentsInChildren<T>(true))
                Object.DestroyImmediate(c, true);
        }

        internal static GameObject LoadPrefab(string name)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(name);
            // Logs the missing name and bundle, and still returns null so callers can test it.
            if (!prefab) Log.ErrorAssetBundle(name, bundle.name);

            return prefab;
        }

        internal static Material LoadMaterial(string name)
        {
            Material material = bundle.LoadAsset<Material>(name);
            if (!material) Log.ErrorAssetBundle(name, bundle.name);

            return material;
        }

        internal static GameObject LoadEffect(string name, float lifetime, bool parentToTransform = false,
                                              string sound = "")
        {
            // Each effect gets its given lifetime on DestroyOnTimer and has pooling disabled.
            GameObject effect = Asset.LoadEffect(bundle, name, sound, parentToTransform);
            if (effect)
            {
                effect.GetComponent<DestroyOnTimer>().duration = lifetime;
                effect.GetComponent<VFXAttributes>().DoNotPool = true;
            }

            return effect;
        }

        internal static GameObject LoadScaledEffect(string name, float lifetime, string sound = "")
        {
            GameObject effect = LoadEffect(name, lifetime, sound: sound);
            if (effect)
                effect.GetComponent<EffectComponent>().applyScale = true;
            return effect;
        }

        public static T LoadVanillaAsset<T>(string guid)
            where T : Object
        {
            T asset = Addressables.LoadAssetAsync<T>(guid).WaitForCompletion();
            if (!asset) Log.Error($"Could not load vanilla asset {guid} as {typeof(T).Name}");
            return asset;
        }
    }
}
