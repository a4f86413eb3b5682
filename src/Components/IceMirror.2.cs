using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    // One frozen panel: the Haku who made it, a standing position, a facing.
    // It lives until that Haku shatters it, takes it back, or dies.
    [RequireComponent(typeof(ProjectileController))]
    public class IceMirror : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Every live panel of every owner is in here, added in Awake and removed in OnDestroy, so
        /// a destroyed panel can still sit in it until then; readers check it for null.
        /// </summary>
        public static readonly List<IceMirror> all = new List<IceMirror>();
        private static readonly Color othersTint = new Color(0.78f, 0.78f, 0.82f, 1f);

        private ProjectileController controller;
        public float bornAt;
        private bool going;
        private GameObject visual;
        private Transform center;
        private Transform reflectionPoint;
        private GameObject reflection;
        private Animator reflectionAnimator;
        private float throwUntil;

        // The reflection is kept thin so the mirror is not full of a dummy
        // standing inside it.
        private const float reflectionDepth = 0.04f;

        /// <summary>
        /// Null until the projectile controller has an owner, which is why the grey-out in Update
        /// waits for it.
        /// </summary>
        public GameObject Owner { get { return controller ? controller.owner : null; } }
        /// <summary>
        /// With no centre marker, the centre is taken as 1.7 units above the panel's root.
        /// </summary>
        public Vector3 Center { get { return center ? center.position : transform.position + Vector3.up * 1.7f; } }
        public Vector3 Facing { get { return transform.forward; } }
        public bool Going { get { return going; } }

        /// <summary>
        /// Points just behind and just in front of the face, along its facing: 0.35 units in, 1.1
        /// units out.
        /// </summary>
        public Vector3 InsidePoint { get { return transform.position - transform.forward * 0.35f; } }
        public Vector3 OutsidePoint { get { return transform.position + transform.forward * 1.1f; } }

        void Awake()
        {
            controller = GetComponent<ProjectileController>();
            // Order among one owner's panels comes from this time, so Of and Limit treat the
            // lowest as the oldest.
            bornAt = Time.time;
            all.Add(this);
        }

        void Start()
        {
            if (HakuAssets.mirrorPrefab)
            {
                visual = UnityEngine.Object.Instantiate(HakuAssets.mirrorPrefab, transform);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                var grow = visual.AddComponent<ScaleIn>();
                grow.duration = 0.25f;
                grow.startScale = 0.05f;
                center = visual.transform.Find(Centered);
                reflectionPoint = visual.transform.Find(Reflected);
                // Replaces the 0.7 by 1.15 default below only when the panel prefab is present.
                half = HalfSize(visual.transform, 1f);
            }
            if (HakuAssets.mirrorRiseEffect)
                EffectManager.SpawnEffect(HakuAssets.mirrorRiseEffect,
                    new EffectData { origin = transform.position, scale = 1.2f }, false);
            Util.PlaySound(HakuSounds.ice, gameObject);

            // The cap is applied on the server only, after this panel is already in the list, so
            // it counts toward the six.
            if (NetworkServer.active)
                Limit(Owner);
        }

        // Half the panel, taken off where its edge markers sit, so a shot does
        // not have to hit dead centre. A panel with no markers keeps the size
        // it was drawn at.
        public static Vector2 HalfSize(Transform look, float scale)
        {
            var min = look.Find("FaceMin");
            var max = look.Find("FaceMax");
            if (!min || !max)
                return new Vector2(0.7f, 1.15f) * scale;
            // Measured in the panel's local space, so the panel's own rotation does not skew the
            // width and height.
            Vector3 span = look.InverseTransformVector(max.position - min.position);
            return new Vector2(Mathf.Abs(span.x), Mathf.Abs(span.y)) * 0.5f * scale;
        }

        void OnDestroy()
        {
            all.Remove(this);
        }

        private const string Centered = "Center";
        private const string Reflected = "Reflection";

        private bool marked;

        // Once a panel knows whose it is, grey it unless it is this client's own.
        void Update()
        {
            // Done once: marked stops it from running again, even though the greying may do
            // nothing.
            if (!marked && visual && Owner)
                MarkWhose();

            // The throw pose is for its own throw only.
            if (reflectionAnimator && throwUntil > 0f && Time.time > throwUntil)
            {
                // Zero means no throw pose is pending, so the hold pose is only faded back once
                // per throw.
                throwUntil = 0f;
                reflectionAnimator.CrossFadeInFixedTime("SealHoldBody", 0.15f,
                    reflectionAnimator.GetLayerIndex("FullBody, Override"));
            }
        }

        // Anything that takes the life off her Haku takes the panel with it.
        void FixedUpdate()
        {
            // For the first half second a panel is left alone, which gives the owner link time to
            // be set before a missing owner counts as dead.
            if (!NetworkServer.active || going || Time.time - bornAt < 0.5f)
                return;
            GameObject owner = Owner;
            var health = owner ? owner.GetComponent<HealthComponent>() : null;
            if (!health || !health.alive)
                Shatter(false);
        }

        // Whether this client's own player is the one that put the panel down.
        private void MarkWhose()
        {
            marked = true;
            if (!IsLocal(Owner))
                Grey(visual);
        }

        public static bool IsLocal(GameObject owner)
        {
            var body = owner ? owner.GetComponent<CharacterBody>() : null;
            // Compares against every local player's cached body, so split-screen players each see
            // their own panels ungreyed.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user != null && user.cachedBody && user.cachedBody == body)
                    return true;
            return false;
        }

        public static void Grey(GameObject visual)
        {
            if (!visual)
                return;
            var block = new MaterialPropertyBlock();
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                    continue;
                // A renderer whose material has no _Intensity cannot take the tint, so it is
                // hidden rather than left in full colour.
                if (!renderer.sharedMaterial || !renderer.sharedMaterial.HasProperty("_Intensity"))
                {
                    renderer.enabled = false;
                    continue;
                }
                // Read first so any values already in the block survive and only tint and
                // intensity are overwritten.
                renderer.GetPropertyBlock(block);
                block.SetColor("_Tint", othersTint);
                block.SetFloat("_Intensity", othersIntensity);
                renderer.SetPropertyBlock(block);
            }
            // Emission left over from a spawn FX shows up after every other
            // renderer on it has been told not to.
            foreach (ParticleSystem particle in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = particle.emission;
                emission.enabled = false;
                particle.Clear();
            }
        }

        private const float othersIntensity = 0.18f;

        // The panels one Haku has out, oldest first.
        public static List<IceMirror> Of(GameObject owner)
        {
            // Panels already going are left out, so one shattering in this frame does not count
            // toward the cap twice.
            return all.Where(mirror => mirror && !mirror.going && owner && mirror.Owner == owner)
                .OrderBy(mirror => mirror.bornAt).ToList();
        }

        public static int Near(GameObject owner, Vector3 point, float range)
        {
            return Of(owner).Count(mirror => (mirror.transform.position - point).sqrMagnitude <= range * range);
        }

        private static void Limit(GameObject owner)
        {
            if (!owner)
                return;
            List<IceMirror> mine = Of(owner);
            // Shatters the oldest until six remain; with seven out, only index 0 goes. Capped
            // panels blow up with damage.
            for (int i = 0; i < mine.Count - 6; i++)
                mine[i].Shatter(true);
        }

        public void Shatter(bool hurt)
        {
            if (!NetworkServer.active || going)
                return;
            // Set before the blast and destroy so any call reached while this one runs returns
            // early.
            going = true;
            Vector3 at = Center;
            GameObject owner = Owner;
            var body = owner ? owner.GetComponent<CharacterBody>() : null;
            if (hurt && body)
            {
                var blast = new BlastAttack
                {
                    attacker = owner,
                    inflictor = owner,
                    teamIndex = Targets.TeamOf(body),
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    position = at,
                    radius = 4f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = 1.5f * body.damage,
                    baseForce = 300f,
                    crit = body.RollCrit(),
                    damageType = HakuShots.TypeOf(DamageSource.Utility),
                    procCoefficient = 1f,
                };
                // Both modded types go on the same blast, so whatever responds to either sees a
                // shatter.
                R2API.DamageAPI.AddModdedDamageType(blast, HakuDamage.shatter);
                R2API.DamageAPI.AddModdedDamageType(blast, HakuDamage.needle);
                blast.Fire();
            }
            if (HakuAssets.shatterEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterEffect,
                    new EffectData { origin = at, scale = 1.8f }, true);
            Destroy(gameObject);
        }

        // No damage, just the panel coming down.
        public void Take()
        {
            if (!NetworkServer.active || going)
                return;
            going = true;
            Destroy(gameObject);
        }

        // The reflection is a clone of Haku standing behind the ice, shown
        // only to the panel's own player.
        public void Reflect(bool on)
        {
            if (!on)
            {
                if (reflection)
                    Destroy(reflection);
                reflection = null;
                reflectionAnimator = null;
                return;
            }
            // Does nothing if a reflection already exists, so repeated calls never stack clones.
            if (reflection || !reflectionPoint || !HakuAssets.clonePrefab || !IsLocal(Owner))
                return;

            reflection = UnityEngine.Object.Instantiate(HakuAssets.clonePrefab, reflectionPoint);
            reflection.transform.localRotation = Quaternion.identity;

            // Slid along the panel's facing so it lines up with the panel's
            // centre without sinking into the ice.
            reflection.transform.position = reflectionPoint.position
                + Facing * Vector3.Dot(Center - reflectionPoint.position, Facing);

            // Behind the ice it is thin.
            Vector3 grown = reflection.transform.localScale;
            // Only depth is flattened: a clone scaled 1 deep ends up 0.04 deep, with width and
            // height untouched.
            reflection.transform.localScale = new Vector3(grown.x, grown.y, grown.z * reflectionDepth);

            Reflections.Dress(reflection, HakuSkins.Masked(Owner), HakuSkins.InKimono(Owner));
            reflectionAnimator = reflection.GetComponent<Animator>();
            if (reflectionAnimator)
                reflectionAnimator.Play("SealHoldBody", reflectionAnimator.GetLayerIndex("FullBody, Override"),
                    UnityEngine.Random.value);

            var grow = reflection.AddComponent<ScaleIn>();
            grow.duration = 0.2f;
            grow.startScale = 0.6f;
        }

        public void ReflectThrow()
        {
            if (!reflectionAnimator)
                return;
            reflectionAnimator.Play("ThrowTwoBody", reflectionAnimator.GetLayerIndex("FullBody, Override"), 0f);
            // The throw pose lasts 0.6 seconds, after which Update fades back to the hold pose.
            throwUntil = Time.time + 0.6f;
        }

        // Only the given Haku's own panels are switched.
        public static void ReflectAll(GameObject owner, bool on)
        {
            // Calls Reflect on every matching panel; Reflect itself still declines for any owner
            // who is not a local player.
            foreach (IceMirror mirror in all)
                if (mirror && mirror.Owner == owner)
                    mirror.Reflect(on);
        }

        // Labelled as waiting while she is locked out, otherwise as entering.
        public string GetContextString(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            bool held = body && body.HasBuff(HakuBuffs.lockoutBuff);
            return RoR2.Language.GetString("QUANENIA_HAKU_" + (held ? "MIRROR_WAIT" : "MIRROR_ENTER"));
        }

        public Interactability GetInteractability(Interactor activator)
        {
            // Only the owner can use a panel, and not while already inside one.
            if (going || !activator || activator.gameObject != Owner)
                return Interactability.Disabled;
            var body = activator.GetComponent<CharacterBody>();
            if (!body || !body.healthComponent || !body.healthComponent.alive || body.HasBuff(HakuBuffs.mirrorBuff))
                return Interactability.Disabled;
            // Held out of a panel by the pause means you cannot get back
            // into one, which is the whole of why the pause exists.
            return body.HasBuff(HakuBuffs.lockoutBuff) ? Interactability.ConditionsNotMet : Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator) { }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) { return false; }
        public bool ShouldShowOnScanner() { return false; }
        public bool ShouldProximityHighlight() { return false; }
        /// <summary>
        /// Negative so other interactables nearby take precedence over a panel.
        /// </summary>
        public int GetInteractablePriority(Interactor activator) { return -10; }
        public bool ShouldSpawnLesserInteractionRewards(Interactor interactor) { return false; }

        private Vector2 half = new Vector2(0.7f, 1.15f);

        public bool Hit(Ray ray, float maxDistance, out float distance)
        {
            // Uses the panel's centre, not its root, as the rectangle's middle.
            return Glass.Hit(ray, Center, transform.forward, transform.up, half, maxDistance, out distance);
        }
    }

    // What the reflection needs: the mask shown or hidden, the skin dressed,
    // an icy tint, no shadows, and an animator that keeps running off-screen.
    public static class Reflections
    {
        private static MaterialPropertyBlock block;

        public static void Dress(GameObject copy, bool mask = false, bool kimono = false)
        {
            if (block == null)
            {
                // Built once and shared; every reflection gets the same icy colour.
                block = new MaterialPropertyBlock();
                // Blue above 1 pushes the tint past the plain colour for a cold glow.
                block.SetColor("_Color", new Color(0.72f, 0.9f, 1.1f));
            }
            var skin = copy.GetComponent<ChildLocator>();
            var part = skin ? skin.FindChild("HakuMask") : null;
            if (part)
                part.gameObject.SetActive(mask);
            // Called even when the copy has no ChildLocator, so it receives null then.
            HakuSkins.DressCopy(skin, kimono);
            foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                renderer.SetPropertyBlock(block);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // The animator would otherwise cull an off-screen reflection,
            // which freezes it somewhere random.
            var animator = copy.GetComponent<Animator>();
            if (animator)
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    // A ray against a flat rectangle standing at a centre, facing along a normal.
    internal static class Glass
    {
        public static bool Hit(Ray ray, Vector3 center, Vector3 normal, Vector3 up, Vector2 half,
            float maxDistance, out float distance)
        {
            distance = 0f;
            // Near zero means the ray runs along the panel's plane and can never cross it.
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 0.0001f)
                return false;
            // A ray from behind the face also counts, since only the sign of the result is
            // checked, not the side.
            distance = Vector3.Dot(center - ray.origin, normal) / facing;
            if (distance < 0f || distance > maxDistance)
                return false;
            Vector3 offset = ray.GetPoint(distance) - center;
            // Assumes up lies in the panel's plane; the hit test is a rectangle of half.x by
            // half.y around the centre.
            Vector3 right = Vector3.Cross(up, normal).normalized;
            return Mathf.Abs(Vector3.Dot(offset, right)) <= half.x && Mathf.Abs(Vector3.Dot(offset, up)) <= half.y;
        }
    }
}
