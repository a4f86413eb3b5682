/*
 * Turns a projectile into a standing pane of ice that belongs to its owner and that the owner, or
 * a guest, can interact with. Every live mirror sits in a static registry from Awake to OnDestroy,
 * and Of, Near, Limit and ReflectAll find an owner's mirrors through it. On the server, Start
 * keeps at most six mirrors per owner, and FixedUpdate shatters a mirror whose owner is gone or
 * dead. Shatter and Take set the going flag before Destroy, so the registry queries skip a mirror
 * for the rest of that frame. On each client, Update greys out mirrors the local player does not
 * own and drives the optional reflection copy, and Hit lets rays be tested against the pane
 * through Glass.
 */
using HakuMod.Survivors.Haku.Bonds;
using KizunaMod;
using R2API;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    [RequireComponent(typeof(ProjectileController))]
    public partial class IceMirror : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Shared by all owners and kept in step with object lifetime: Awake adds the mirror and
        /// OnDestroy removes it.
        /// </summary>
        public static readonly List<IceMirror> all = new List<IceMirror>();

        private ProjectileController controller;
        /// <summary>
        /// Set in Awake; Of sorts by it so the oldest mirror comes first, and FixedUpdate waits 0.5
        /// seconds past it before checking the owner.
        /// </summary>
        public float bornAt;

        public GameObject Owner => controller ? controller.owner : null;

        /// <summary>
        /// Uses the visual's center child when it was found, otherwise a point 1.7 units above the
        /// root.
        /// </summary>
        public Vector3 Center => center ? center.position : (transform.position + Vector3.up * 1.7f);

        public Vector3 Facing => transform.forward;

        public bool Going => going;

        private bool going;
        /// <summary>
        /// Default half-extents of the glass, replaced in Start by the prefab's measured size and
        /// used by Hit.
        /// </summary>
        private Vector2 half = new Vector2(0.7f, 1.15f);

        void Awake()
        {
            controller = GetComponent<ProjectileController>();
            bornAt = Time.time;
            all.Add(this);
        }

        void Start()
        {
            if (HakuAssets.mirrorPrefab)
            {
                visual = Instantiate(HakuAssets.mirrorPrefab, transform);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                ScaleIn ease = visual.AddComponent<ScaleIn>();
                ease.duration = 0.25f;
                ease.startScale = 0.05f;
                center = visual.transform.Find(centerChild);
                reflectionPoint = visual.transform.Find(reflectionChild);
                // Measured on the instantiated visual, so Hit tests against the glass as it is
                // actually built.
                half = IceMirror.HalfSize(visual.transform, 1f);                            
            }
            if (HakuAssets.mirrorRiseEffect)
                EffectManager.SpawnEffect(HakuAssets.mirrorRiseEffect, new EffectData { origin = transform.position, scale = 1.2f }, false);
            Util.PlaySound(HakuSounds.ice, gameObject);
            
            
            // The new mirror is already registered from Awake, so with six older mirrors the count
            // reaches seven and the oldest one shatters.
            if (NetworkServer.active) Limit(Owner);
            // The owner is passed as a lambda, so it is read each time it is needed rather than
            // fixed at Start.
            KizunaReactions.MarkThing("Haku.Mirror", () => Owner, center ? center : transform, 1.8f);
        }

        // Half the size of the glass, measured between the prefab's two face corners in its local space.
        public static Vector2 HalfSize(Transform look, float scale) {
          Transform low = look.Find("FaceMin"), high = look.Find("FaceMax");
          // If either face marker is missing, the default size is used, multiplied by scale.
          if (!low || !high) return new Vector2(0.7f, 1.15f) * scale;
          // Puts the world-space diagonal into the visual's local axes; with corners at local
          // (-0.7,-1.15) and (0.7,1.15), across is (1.4,2.3) and the half-size is (0.7,1.15).
          Vector3 across = look.InverseTransformVector(high.position - low.position);
          return new Vector2(Mathf.Abs(across.x), Mathf.Abs(across.y)) * 0.5f * scale;
        }

        void OnDestroy()
        {
            all.Remove(this);
        }

        void Update()
        {
            // Ownership is decided once, and only after both the visual and the owner exist.
            if (!marked && visual && Owner) MarkWhose();
            // Gifts come and go, and a mirror put before one was made has to catch up with it.
            if (marked && visual && !mine && Time.time >= nextShowCheck) {
                // Limits the ShownToLocal check to four times a second.
                nextShowCheck = Time.time + 0.25f;
                SetFaint(!HakuGift.ShownToLocal(this));
            }
            // Once the throw animation has had its time, the reflection blends back to the hold
            // pose on the same layer.
            if (reflectionAnimator && throwUntil > 0 && Time.time > throwUntil) {
                throwUntil = 0;
                reflectionAnimator.CrossFadeInFixedTime("SealHoldBody", 0.15f, reflectionAnimator.GetLayerIndex("FullBody, Override"));
            }
        }

        // A mirror outlives its owner only briefly: once the owner is gone or dead it shatters without a burst.
        void FixedUpdate()
        {
            // Runs on the server only, never on a mirror that is already leaving, and skips the
            // first 0.5 seconds.
            if (!NetworkServer.active || going || Time.time - bornAt < 0.5f) return;
            GameObject owner = Owner;
            HealthComponent health = owner ? owner.GetComponent<HealthComponent>() : null;
            if (!health || !health.alive) Shatter(false);
        }

        /// <summary>
        /// marked means ownership has been decided, mine means a local user owns the mirror, and
        /// faint means it is currently greyed.
        /// </summary>
        bool marked, mine, faint;
        float nextShowCheck;
        /// <summary>
        /// These lists record what Grey switched off, so that un-fainting restores only those
        /// renderers and emitters.
        /// </summary>
        readonly List<Renderer> switchedOff = new List<Renderer>();
        readonly List<ParticleSystem> stopped = new List<ParticleSystem>();
        void MarkWhose()
        {
            marked = true;
            mine = IsLocal(Owner);
            // A mirror the local player owns is never greyed here; everyone else's starts faint.
            if (mine) return;
            SetFaint(true);
        }

        void SetFaint(bool on)
        {
            // Repeated calls do nothing, so a second greying cannot overwrite the lists with state
            // that is already switched off.
            if (on == faint) return;
            faint = on;
            if (on) {
                switchedOff.Clear();
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                    if (renderer.enabled && !(renderer is ParticleSystemRenderer)) switchedOff.Add(renderer);
                stopped.Clear();
                foreach (ParticleSystem emitter in visual.GetComponentsInChildren<ParticleSystem>(true))
                    if (emitter.emission.enabled) stopped.Add(emitter);
                IceMirror.Grey(visual);
                switchedOff.RemoveAll(renderer => !renderer || renderer.enabled);
                return;
            }
                // Clearing the property block removes the grey tint and intensity that Grey set.
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                    if (!(renderer is ParticleSystemRenderer)) renderer.SetPropertyBlock(null);
                foreach (Renderer renderer in switchedOff) if (renderer) renderer.enabled = true;
                foreach (ParticleSystem emitter in stopped)
                    if (emitter) {
                        var module = emitter.emission;
                        module.enabled = true;
                        // Grey cleared the particles, so an emitter that is not playing is started
                        // again.
                        if (!emitter.isPlaying) emitter.Play();
                    }
        }



        // Checked against every local user rather than the first one only.
        public static bool IsLocal(GameObject owner)
        {
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user != null && user.cachedBody && user.cachedBody == body) return true;
            return false;
        }

        // Neutral grey over the glass.  A renderer whose material has no intensity to dim is switched off
        // instead, and every emitter has its emission stopped and its particles cleared.
        public static void Grey(GameObject visual)
        {
            if (!visual) return;
            var block = new MaterialPropertyBlock();
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) {
                if (renderer is ParticleSystemRenderer) continue;
                // A material without _Intensity cannot be dimmed, so its renderer is turned off.
                if (!renderer.sharedMaterial || !renderer.sharedMaterial.HasProperty("_Intensity")) { renderer.enabled = false; continue; }
                // Loads the renderer's existing block first, so the tint is added on top of its
                // other properties; one block is reused for all renderers.
                renderer.GetPropertyBlock(block);
                block.SetColor("_Tint", othersTint);
                block.SetFloat("_Intensity", othersIntensity);
                renderer.SetPropertyBlock(block);
            }
            foreach (ParticleSystem emitter in visual.GetComponentsInChildren<ParticleSystem>(true)) {
                var module = emitter.emission;
                module.enabled = false;
                emitter.Clear();
            }
        }

        static readonly Color othersTint = new Color(0.78f, 0.78f, 0.82f, 1f);
        const float othersIntensity = 0.18f;

        // A Destroy waits for the end of the frame, so a mirror is left out once it has been taken or
        // dealt with, not just destroyed.
        public static List<IceMirror> Of(GameObject owner)
        {
            // A null owner gives an empty list; the result is ordered oldest first.
            return all.Where(mirror => mirror && !mirror.going && owner && mirror.Owner == owner).OrderBy(mirror => mirror.bornAt).ToList();
        }

        public static int Near(GameObject owner, Vector3 point, float range)
        {
            // Compares squared distances with the bound included; a range of 3 counts mirrors with
            // sqrMagnitude up to 9.
            return Of(owner).Count(mirror => (mirror.transform.position - point).sqrMagnitude <= range * range);
        }

        static void Limit(GameObject owner)
        {
            if (!owner) return;
            List<IceMirror> mine = Of(owner);
            // Shatters every mirror except the newest six, with a burst; with eight mirrors,
            // indices 0 and 1 go. With six or fewer, the loop does not run.
            for (int i = 0; i < mine.Count - 6; i++) mine[i].Shatter(true);
        }

        public void Shatter(bool hurt)
        {
            // Server-only, and the going flag lets it run only once.
            if (!NetworkServer.active || going) return;
            going = true;
            Vector3 centre = Center;
            GameObject owner = Owner;
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            // The burst needs hurt and an owner body. It is credited to the owner, fought on the
            // owner's team and never hits the owner.
            if (hurt && body) {
                BlastAttack blast = new BlastAttack
                {
                    attacker = owner, inflictor = owner, teamIndex = Targets.TeamOf(body),
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    position = centre, radius = 4f, falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = 1.5f * body.damage, baseForce = 300f,
                    crit = body.RollCrit(), damageType = HakuShots.TypeOf(DamageSource.Utility), procCoefficient = 1f
                };
                // The blast carries both modded damage types.
                DamageAPI.AddModdedDamageType(blast, HakuDamage.shatter);
                DamageAPI.AddModdedDamageType(blast, HakuDamage.needle);
                blast.Fire();
            }
            // The effect is spawned with transmit set, so it is sent to clients as well.
            if (HakuAssets.shatterEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData { origin = centre, scale = 1.8f }, true);
            Destroy(gameObject);
        }

        // Taken into a hand: no burst, the strike does the hurting.
        public void Take()
        {
            // Same guard as Shatter, but with no effect and no blast.
            if (!NetworkServer.active || going) return;
            going = true;
            Destroy(gameObject);
        }

        // Haku in her own glass: a copy of her, dressed as a reflection and parented to the mirror's
        // reflection point, shown only to the owner.
        public void Reflect(bool on)
        {
            // Turning it off destroys the copy and clears both references, so a later call can
            // build a new one.
            if (!on) {
                if (reflection) Destroy(reflection);
                reflection = null; reflectionAnimator = null;
                return;
            }
            // Only one reflection per mirror, and only when a local user owns it.
            if (reflection || !reflectionPoint || !HakuAssets.clonePrefab || !IsLocal(Owner)) return;
            reflection = Instantiate(HakuAssets.clonePrefab, reflectionPoint);
            reflection.transform.localRotation = Quaternion.identity;
            // Set along the facing so she stands level with the mirror's center.
            reflection.transform.position = reflectionPoint.position + Facing * Vector3.Dot(Center - reflectionPoint.position, Facing);
            Vector3 local = reflection.transform.localScale;
            // Flattens the copy to 4% depth along its local z.
            reflection.transform.localScale = new Vector3(local.x, local.y, local.z * reflectionDepth);
            Reflections.Dress(reflection, HakuSkins.Masked(Owner), HakuSkins.InKimono(Owner));
            reflectionAnimator = reflection.GetComponent<Animator>();
            if (reflectionAnimator)
                reflectionAnimator.Play("SealHoldBody", reflectionAnimator.GetLayerIndex("FullBody, Override"), Random.value);
            ScaleIn grows = reflection.AddComponent<ScaleIn>();
            grows.duration = 0.2f;
            grows.startScale = 0.6f;
        }

        public void ReflectThrow()
        {
            if (!reflectionAnimator) return;
            reflectionAnimator.Play("ThrowTwoBody", reflectionAnimator.GetLayerIndex("FullBody, Override"), 0f);
            // Update blends back to the hold pose after 0.6 seconds.
            throwUntil = Time.time + 0.6f;
        }

        public static void ReflectAll(GameObject owner, bool on)
        {
            // Passes the request to every mirror of this owner; Reflect itself skips those not
            // owned locally.
            foreach (IceMirror mirror in IceMirror.all)
                if (mirror && mirror.Owner == owner) mirror.Reflect(on);
        }

        GameObject visual;
        Transform center;

        Transform reflectionPoint;
        GameObject reflection;
        Animator reflectionAnimator;

        float throwUntil;

        const float reflectionDepth = 0.04f;

        /// <summary>
        /// Points just behind the pane and in front of it, along its forward axis.
        /// </summary>
        public Vector3 InsidePoint => transform.position - transform.forward * 0.35f;
        public Vector3 OutsidePoint => transform.position + transform.forward * 1.1f;

        public string GetContextString(Interactor activator) {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            // A non-owner with a body sees the guest prompt, or the wait prompt under lockout;
            // anyone else sees the enter prompt, or wait.
            if (body && activator.gameObject != Owner) return Language.GetString("QUANENIA_HAKU_" + (body.HasBuff(HakuBuffs.lockoutBuff) ? "MIRROR_WAIT" : "MIRROR_GUEST_ENTER"));   
            return Language.GetString("QUANENIA_HAKU_" + (body && body.HasBuff(HakuBuffs.lockoutBuff) ? "MIRROR_WAIT" : "MIRROR_ENTER"));
        }
        public Interactability GetInteractability(Interactor activator) {
            // A non-owner must be a guest of this mirror's Haku, alive, and not already carrying
            // mirrorBuff.
            if (!going && activator && activator.gameObject != Owner) {
                CharacterBody body = activator.GetComponent<CharacterBody>();
                if (!HakuGift.Guest(HakuGift.HakuOf(this), body) || !body.healthComponent || !body.healthComponent.alive
                    || body.HasBuff(HakuBuffs.mirrorBuff)) return Interactability.Disabled;
                return body.HasBuff(HakuBuffs.lockoutBuff) ? Interactability.ConditionsNotMet : Interactability.Available;
            }
            // The owner must be the activator, alive, and not carrying mirrorBuff.
            if (going || !activator || activator.gameObject != Owner) return Interactability.Disabled;
            CharacterBody owner = activator.GetComponent<CharacterBody>();
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive) return Interactability.Disabled;
            if (owner.HasBuff(HakuBuffs.mirrorBuff)) return Interactability.Disabled;
            // Under lockout the result is ConditionsNotMet instead of Available.
            return owner.HasBuff(HakuBuffs.lockoutBuff) ? Interactability.ConditionsNotMet : Interactability.Available;
        }
        public void OnInteractionBegin(Interactor activator) { }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => false;

        public bool ShouldProximityHighlight() => false;

        public int GetInteractablePriority(Interactor activator) => -10;

        public bool ShouldSpawnLesserInteractionRewards(Interactor interactor) => false;

        /// <summary>
        /// Tests the ray against a pane centered at Center, facing forward, using the measured
        /// half-size.
        /// </summary>
        public bool Hit(Ray ray, float maxDistance, out float distance) => Glass.Hit(ray, Center, transform.forward, transform.up, half, maxDistance, out distance);
    }

    public static class Reflections
    {
        /// <summary>
        /// Created on the first Dress call and shared by every copy afterwards.
        /// </summary>
        static MaterialPropertyBlock block;

        /// <summary>
        /// Shows or hides the mask child, dresses the copy through HakuSkins, gives every renderer
        /// the shared tint with shadows off, and keeps its animator running.
        /// </summary>
        public static void Dress(GameObject copy, bool mask = false, bool kimono = false)
        {
            if (block == null) {
                block = new MaterialPropertyBlock();
                block.SetColor("_Color", new Color(0.72f, 0.9f, 1.1f));
            }
            ChildLocator locator = copy.GetComponent<ChildLocator>();
            Transform maskChild = locator ? locator.FindChild("HakuMask") : null;
            if (maskChild) maskChild.gameObject.SetActive(mask);
            HakuSkins.DressCopy(locator, kimono);
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) { renderer.SetPropertyBlock(block); renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
            Animator animator = copy.GetComponent<Animator>();
            // AlwaysAnimate keeps the copy posing even when it is off screen.
            if (animator) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    // A ray against a flat pane: the face looks along 'normal', 'up' is the pane's upright, and the
    // half-size is the pane's own.
    static class Glass
    {
        /// <summary>
        /// Solves the plane hit as t = dot(center − origin, normal) / dot(direction, normal). A ray
        /// from the origin along +z, against center (0,1,5) with normal −z, gives t = 5; the hit
        /// point is 1 below center, within half.y of 1.15, so it counts.
        /// </summary>
        public static bool Hit(Ray ray, Vector3 center, Vector3 normal, Vector3 up, Vector2 half, float maxDistance, out float distance)
        {
            distance = 0f;
            float perpendicular = Vector3.Dot(ray.direction, normal);
            // A ray running almost parallel to the pane never hits it.
            if (Mathf.Abs(perpendicular) < 0.0001f) return false;
            distance = Vector3.Dot(center - ray.origin, normal) / perpendicular;
            // Hits behind the ray origin or past maxDistance are rejected; because of the sign of
            // perpendicular, either face can be hit.
            if (distance < 0f || distance > maxDistance) return false;
            Vector3 across = ray.GetPoint(distance) - center;
            // The sideways axis is built from up and normal, so the pane's width is measured
            // across its own face.
            Vector3 east = Vector3.Cross(up, normal).normalized;
            return Mathf.Abs(Vector3.Dot(across, east)) <= half.x && Mathf.Abs(Vector3.Dot(across, up)) <= half.y;
        }
    }
}
