/*
 * Two skill states that each pick a spot on the authority and spawn a projectile there. RaiseDome
 * grounds a point under the crosshair, sends it to other copies through serialization, and on the
 * server consumes the nearby mirrors, replaces any existing dome and fires the dome projectile
 * with a length and bonus set by the mirror count. PlaceMirror works out a floor spot and a facing
 * from the aim and fires the mirror projectile from the authority only.
 */
using EntityStates;
using HakuMod.Survivors.Haku.Components;
using RoR2;
using RoR2.Projectile;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    // Make Dome - the mirrors near Haku, gathered into one dome where she aims.
    public class RaiseDome : BaseSkillState
    {
        private const float duration = 0.6f;
        public Vector3 center;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                var aim = GetAimRay();
                var struck = Targets.UnderCrosshair(gameObject, GetTeam(), aim, 40f, 20f);
                // A body under the crosshair within 40 m anchors the dome at its feet; otherwise
                // the aim point up to 40 m is used, then passed to Targets.Ground with a 30 m
                // reach.
                var p = struck && struck.healthComponent && struck.healthComponent.body
                    ? struck.healthComponent.body.footPosition
                    : Targets.AimPoint(gameObject, aim, 40f);
                center = Targets.Ground(p, 30f);
            }
            PlayAnimation("Gesture, Override", "Raise", "ThrowBomb.playbackRate", 0.9f);
            Util.PlaySound(HakuSounds.awake, gameObject);
            Modules.StormVoice.Say(gameObject, HakuVoiceLines.Dome, authority: true);
            if (HakuAssets.sealFlashEffect)
                EffectManager.SimpleMuzzleFlash(HakuAssets.sealFlashEffect, gameObject, "Muzzle", false);
            if (NetworkServer.active) Raise();
        }

        private void Raise()
        {
            // With no dome prefab nothing happens, not even the dome count.
            if (!HakuAssets.domeProjectile) return;
            HakuStats.domes++;
            var old = MirrorDome.Of(gameObject);                                 // one at a time
            if (old) Object.Destroy(old.gameObject);
            // only the mirrors near Haku
            var mirrors = IceMirror.Of(gameObject)
                .Where(m => (m.transform.position - characterBody.corePosition).sqrMagnitude <= 40f * 40f).ToList();
            // each mirror past the third lengthens and strengthens the dome, up to three
            int keyed = Mathf.Clamp(mirrors.Count - 3, 0, 3);
            foreach (var mirror in mirrors)
            {
                // Each gathered mirror sends a dash visual to 3 m above the center and shatters
                // before it is taken.
                HakuShots.Visual(HakuShots.Look.Dash, mirror.Center, center + Vector3.up * 3f, 0.35f);
                if (HakuAssets.shatterEffect)
                    EffectManager.SpawnEffect(HakuAssets.shatterEffect,
                        new EffectData { origin = mirror.Center, scale = 0.8f }, true);
                mirror.Take();
            }
            // Facing is kept level; with the center right below Haku the rotation falls back to
            // identity.
            var facing = center - characterBody.corePosition; facing.y = 0f;
            // Five mirrors give keyed 2, a 10 s dome with a 0.2 bonus; eight or more hit the cap
            // of 11 s and 0.3; three or fewer give 8 s and 0.
            MirrorDome.pendingDuration = 8f + keyed * 1f;
            MirrorDome.pendingBonus = keyed * 0.1f;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = HakuAssets.domeProjectile, position = center,
                rotation = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity,
                owner = gameObject, damage = damageStat, crit = false, force = 0f,
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(center); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); center = reader.ReadVector3(); }
    }

    // Winter Window - places a mirror where Haku aims.
    public class PlaceMirror : BaseSkillState
    {
        private const float duration = 0.25f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Gesture, Override", "Place", "ThrowBomb.playbackRate", 0.55f);
            Util.PlaySound(HakuSounds.flash, gameObject);
            Modules.StormVoice.Say(gameObject, HakuVoiceLines.Mirror, 0.25f);
            // The stat counts on the server, while the projectile is fired only by the authority.
            if (NetworkServer.active) HakuStats.mirrorsPlaced++;
            if (!isAuthority || !HakuAssets.mirrorProjectile) return;
            var aim = GetAimRay();
            var spot = Where(aim, out var facing);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = HakuAssets.mirrorProjectile, position = spot,
                rotation = Quaternion.LookRotation(facing),
                owner = gameObject, damage = damageStat, crit = false, force = 0f,
            });
        }

        // facing: out from the floor the glass stands on, toward Haku - the panel's face
        private Vector3 Where(Ray aim, out Vector3 facing)
        {
            Vector3 spot;
            if (Util.CharacterRaycast(gameObject, aim, out var hit, 40, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                spot = hit.point;
                // mirror on a wall? set it on the floor just beyond
                if (hit.normal.y < 0.6f)
                {
                    // A normal with y under 0.6 is steeper than about 53°: the spot steps 1 m out
                    // from the surface and drops up to 4 m to a floor, or sits 1.7 m lower when
                    // none is found.
                    var beyond = hit.point + hit.normal * 1f;
                    spot = Physics.Raycast(beyond, Vector3.down, out var down, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        ? down.point : beyond - Vector3.up * 1.7f;
                }
            }
            else
            {
                // With no hit, the spot is the point 40 m along the aim, dropped up to 3.5 m to a
                // floor or else 1.7 m.
                var end = aim.GetPoint(40f);
                spot = Physics.Raycast(end, Vector3.down, out var floor, 3.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? floor.point : end - Vector3.up * 1.7f;
            }
            facing = characterBody.corePosition - spot;        // toward Haku
            facing.y = 0f;
            // With Haku within 0.1 m of the spot horizontally, the reversed aim is used instead;
            // it must be flattened again, and aiming straight down leaves Vector3.forward.
            if (facing.sqrMagnitude < 0.01f) facing = -aim.direction;
            facing.y = 0f;
            facing = facing.sqrMagnitude > 1e-4f ? facing.normalized : Vector3.forward;
            return spot;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
