using EntityStates;
using HakuMod.Survivors.Haku.Bonds;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using RoR2.UI;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    // The ice mirror, behind the glass. Walk into a pane and you step inside it:
    // nothing finds you, nothing lands on you, and your skills still fire from inside.
    // Skill3 or interact travels to the glass you are looking at, or to a kunai or a
    // held orb; jump, or a travel with nothing aimed at, steps back out.
    public class InMirror : BaseState
    {
        /// <summary>
        /// Set by whoever builds the state; only mirrorObject is serialized, so stopKind and
        /// stopPoint reach other clients empty and a remote copy without a mirror sees an empty
        /// stop.
        /// </summary>
        public GameObject mirrorObject;
        public MirrorStop.Kind stopKind;
        public Vector3 stopPoint;

        private IceMirror mirror;           // refreshed from mirrorObject on every client
        private MirrorStop at;

        private CharacterModel model;
        private HurtBoxGroup hurtBoxes;
        private InteractionDriver driver;
        private MirrorIndicator indicator;
        /// <summary>
        /// Tracks whether this state holds one anti-gravity count, so SetGravity never adds or
        /// removes it twice.
        /// </summary>
        private bool gravityOff;
        /// <summary>
        /// Set once Leave has queued ExitMirror, so FixedUpdate stops acting in the remaining tick
        /// before the swap.
        /// </summary>
        private bool leaving;

        public override void OnEnter()
        {
            base.OnEnter();

            // Runs on every client, since mirrorObject arrives by OnDeserialize; a destroyed or
            // missing mirror falls back to the kunai or orb stop given by stopKind and stopPoint.
            mirror = mirrorObject ? mirrorObject.GetComponent<IceMirror>() : null;
            at = mirror ? MirrorStop.Of(mirror)
                        : new MirrorStop { kind = stopKind, point = stopPoint };

            Transform modelTransform = GetModelTransform();
            model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            hurtBoxes = modelTransform ? modelTransform.GetComponent<HurtBoxGroup>() : null;

            // Out of the world until she steps back out: nothing finds her, nothing
            // lands on her.
            if (model) model.invisibilityCount++;
            // Both are counters, so every increment here is matched by a decrement in OnExit; a
            // missed one would leave her invisible or unhittable for good.
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter++;

            // Buffs are server-owned; a client adding them would be overwritten or rejected.
            if (NetworkServer.active)
            {
                characterBody.AddBuff(HakuBuffs.mirrorBuff);
                characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }

            // Paired with ReflectAll(gameObject, false) in OnExit.
            IceMirror.ReflectAll(gameObject, true);

            // The frame, where she is, and a flash of sound as she arrives.
            if (mirror && HakuAssets.rippleEffect)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                {
                    origin = mirror.Center,
                    rotation = mirror.transform.rotation,
                    scale = 1f,
                }, false);

            Util.PlaySound(HakuSounds.flash, gameObject);

            indicator = GetComponent<MirrorIndicator>();

            // Input, gravity and position belong to the authority; the rest of entry is left to it
            // alone.
            if(!isAuthority)return;

            // Interact is the Painterly Step in here, not a pickup.
            driver = GetComponent<InteractionDriver>();
            if (driver) driver.enabled = false;

            // No falling while inside.
            SetGravity(false);

            if (at.IsSomething)
            {
                TeleportHelper.TeleportBody(characterBody, MirrorStops.Inside(at));
            }

            // A pane arrival is shown by the pane's own ripple above; only a kunai or orb stop
            // needs Arrived here.
            if (!mirror)
            {
                Arrived(at);
            }

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }
        }

        void SetGravity(bool on)
        {
            // Guard makes repeat calls harmless: SetGravity(false) twice still adds only one
            // granter, so OnExit's single SetGravity(true) balances it.
            if (!characterMotor || gravityOff == !on) return;
            gravityOff = !on;

            // Channeled anti-gravity is added to the one character gravity field rather
            // than overwriting it.
            CharacterGravityParameters p = characterMotor.gravityParameters;
            p.channeledAntiGravityGranterCount += on ? -1 : 1;
            characterMotor.gravityParameters = p;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!isAuthority || leaving) return;

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }

            // What she is looking at, mark or not, so there is always something to go to.
            bool aimed = Aimed(out MirrorStop to);

            if (indicator) indicator.aimed = aimed ? to.mirror : null;

            // The 0.25 s grace keeps the jump or interact press that brought her in from also
            // taking her straight back out.
            bool travel = fixedAge >= 0.25f && inputBank && inputBank.interact.justPressed;    // Painterly Step
            // A step with nothing aimed at would otherwise do nothing, so it doubles as leaving.
            bool leave  = (inputBank && fixedAge >= 0.25f && inputBank.jump.justPressed) || (travel && !aimed); // jump, or a step with nothing aimed: out of it

            // Leaves when the stop is gone (StillThere may also move it, hence ref), after 6 s at
            // most, or on request.
            if (!MirrorStops.StillThere(characterBody, ref at) || fixedAge >= 6f || leave)
            {
                Leave();
                return;
            }

            // Held inside the orb while it moves.
            if (at.kind == MirrorStop.Kind.Orb && characterMotor)
            {
                // Set every tick because the orb moves; true asks the motor to bypass
                // interpolation so she does not lag behind it.
                characterMotor.Motor.SetPosition(MirrorStops.Inside(at), true);
            }

            if (!inputBank || !skillLocator) return;

            // Skill3, and the Painterly Step: travel to what she is looking at.
            if ((inputBank.skill3.justPressed || travel) && aimed) Travel(to);

            // Skills are fired by hand because the usual input path does not run while this state
            // holds the body machine; primary uses down so it repeats while held.
            if (inputBank.skill1.down && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
            if (inputBank.skill2.justPressed && skillLocator.secondary) skillLocator.secondary.ExecuteIfReady();
            if (inputBank.skill4.justPressed && skillLocator.special) skillLocator.special.ExecuteIfReady();
        }

        // The nearest stop to the aim ray, at most a cone's width off it: the glass she
        // is looking at, or the kunai, or the orb.
        bool Aimed(out MirrorStop aimed)
        {
            MirrorStop best = default;
            Ray aim = GetAimRay();
            Vector3 origin = aim.origin;
            // Angles are measured from the camera rather than the aim origin, so what she picks
            // matches what is under the crosshair.
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.target == gameObject && rig.sceneCam)
                {
                    origin = rig.sceneCam.transform.position;
                    break;
                }
            }

            bool found = false;
            // Anything more than 35 degrees off the aim is never chosen; the nearest in angle
            // wins, not the nearest in distance.
            float bestAngle = 35f;

            void Consider(MirrorStop stop)
            {
                // The stop she is already in is skipped, so travelling never picks itself.
                if (stop.Same(at)) return;
                Vector3 to = stop.Center - origin;
                float angle = Vector3.Angle(aim.direction, to);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = stop;
                    found = true;
                }
            }

            foreach (IceMirror candidate in IceMirror.Of(gameObject))
            {
                Consider(MirrorStop.Of(candidate));
            }

            foreach (Vector3 kunai in MirrorStops.Kunai(characterBody))
            {
                Consider(new MirrorStop { kind = MirrorStop.Kind.Kunai, point = kunai });
            }

            if (MirrorStops.Orb(characterBody, out Vector3 orb, out CharacterBody holder))
            {
                Consider(new MirrorStop { kind = MirrorStop.Kind.Orb, point = orb });
            }

            // With nothing found, aimed is default and must not be used; callers check the return
            // value.
            aimed = best;
            return found;
        }

        void Travel(MirrorStop to)
        {
            // Where she steps through, and a streak from here to there so the dash passes
            // over the world.
            Vector3 from = at.Center;
            // The ripple is drawn at the stop she leaves, before at and mirror are replaced.
            HakuShots.Visual(HakuShots.Look.Dash, from, to.Center, 0.12f, null, 0u);
            if (HakuAssets.rippleEffect && mirror)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                {
                    origin = from,
                    rotation = mirror.transform.rotation,
                    scale = 1f,
                }, true);

            // mirrorObject is updated too so a later serialize sends the new pane; a kunai or orb
            // leaves it null.
            at = to;
            mirror = to.mirror;
            mirrorObject = mirror ? mirror.gameObject : null;

            Arrived(to);

            if (HakuAssets.flashSound)
                EffectManager.SimpleSoundEffect(HakuAssets.flashSound.index, to.Center, true);

            TeleportHelper.TeleportBody(characterBody, MirrorStops.Inside(to));
        }

        // Each kind arrives with its own manner: a kunai with its own flash, and
        // anything else with the ripple of the glass.
        void Arrived(MirrorStop stop)
        {
            if (stop.kind == MirrorStop.Kind.Kunai)
            {
                // A kunai arrival takes its effect from Kizuna.Shared and shows no ripple; if that
                // lookup returns nothing, no effect is shown at all.
                GameObject shared = Kizuna.Shared("Minato.Flash");
                if (shared) EffectManager.SpawnEffect(shared, new EffectData
                {
                    origin = stop.point,
                    scale = 2f,
                }, true);
                return;
            }

            if (HakuAssets.rippleEffect && stop.IsSomething)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                {
                    origin = stop.Center,
                    rotation = stop.mirror ? stop.mirror.transform.rotation : Quaternion.LookRotation(Vector3.forward),
                    scale = 1f,
                }, true);
        }

        // Out of the far side, along the line she was looking down when she left.
        void Leave()
        {
            leaving = true;

            // Flattened to the ground plane; looking almost straight up or down leaves under
            // 0.001, so the body's facing is used instead.
            Vector3 forward = GetAimRay().direction;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized
                    : (characterDirection ? characterDirection.forward : transform.forward);

            Vector3 from = characterBody.footPosition;
            Vector3 facing = forward;

            if (at.IsSomething)
            {
                // Outside may turn her to face away from the stop, so facing can differ from
                // forward.
                from = MirrorStops.Outside(at, forward, out facing);
            }

            outer.SetNextState(new ExitMirror { from = from, forward = facing });
        }

        /// <summary>
        /// Runs on every client, so the counters and ReflectAll undo what every copy of OnEnter
        /// did.
        /// </summary>
        public override void OnExit()
        {
            if (model) model.invisibilityCount--;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter--;

            if (NetworkServer.active)
            {
                characterBody.RemoveBuff(HakuBuffs.mirrorBuff);
                characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);

                // A beat of safety while she settles; and then the mirror says no
                // for a while.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1f);
                characterBody.AddTimedBuff(HakuBuffs.lockoutBuff, 4f);
            }

            IceMirror.ReflectAll(gameObject, false);

            if (indicator) indicator.aimed = null;

            if (isAuthority)
            {
                // Only the authority changed gravity and the driver, so only it restores them.
                SetGravity(true);

                if (driver) driver.enabled = true;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Behind the glass, nothing interrupts her.
            return InterruptPriority.Death;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Only the mirror travels over the network.
            writer.Write(mirrorObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            mirrorObject = reader.ReadGameObject();
        }
    }

    // Out of the far side of the glass: set down, turned, and sent off with a little hop.
    public class ExitMirror : BaseState
    {
        private const float Duration = 0.45f;

        public Vector3 from;          // where the mirror let her go
        public Vector3 forward;       // the way she leaves in

        public override void OnEnter()
        {
            base.OnEnter();

            // Reuses the roll's playback-rate parameter; 0.7933333 is the crossfade duration
            // handed to PlayCrossfade.
            PlayCrossfade("FullBody, Override", "FlipOut", "Roll.playbackRate", 0.7933333f, 0.03f);

            Util.PlaySound(HakuSounds.flash, gameObject);

            if (HakuAssets.rippleEffect)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                {
                    origin = from + Vector3.up * 1.2f - forward * 1.0f,
                    rotation = Quaternion.LookRotation(forward),
                    scale = 1f,
                }, false);

            if (!isAuthority) return;

            // forward is flattened again because MirrorDance hands it in unchecked.
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;

            TeleportHelper.TeleportBody(characterBody, from);
            if (characterDirection) characterDirection.forward = forward;

            // Off the ground and away from the glass.
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                // Ungrounded first, or the motor would snap her to the floor and drop the 9
                // upward.
                characterMotor.velocity = forward * 12f + Vector3.up * 9f;
            }

            LaunchFlight.Begin(characterBody, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // For the first 0.27 s only PrioritySkill or higher can interrupt the hop.
            return fixedAge < 0.27f ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(from);
            writer.Write(forward);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            from = reader.ReadVector3();
            forward = reader.ReadVector3();
        }
    }
}
