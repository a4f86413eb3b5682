/*
 * Lets a player bonded to an ally Haku step into one of his ice mirrors, dash between his mirrors,
 * and leap back out. Each fixed tick, HakuGift reads every local player's interact press, picks
 * the focused or nearest enterable mirror, and interrupts that player's "Body" machine with
 * GuestInMirror. GuestInMirror hides the player, shields them and holds them still. It moves them
 * to another of his mirrors on request, and on jump, timeout, a lost mirror or an unaimed interact
 * it hands off to GuestExit. GuestExit places them at the remembered outside point and launches
 * them forward. Server-side buffs mark who is inside and block re-entry for a while after leaving.
 */
using EntityStates;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using HakuMod.Survivors.Haku.SkillStates;
using KizunaMod;
using RoR2;
using RoR2.Projectile;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Bonds
{
    public static class HakuGift
    {
        /// <summary>
        /// ShownToLocal compares squared distances, so this is squared to 625 rather than taking a
        /// square root per check.
        /// </summary>
        public const float showRange = 25f; // others see the dome, up to here

        public static void Init()
        {
            // Both guest states are registered before any machine can be given one of them.
            Content.AddEntityState(typeof(GuestInMirror));
            Content.AddEntityState(typeof(GuestExit));

            // Subscribing adds the handler again on every call, so Init is meant to run once.
            RoR2.RoR2Application.onFixedUpdate += FixedUpdate;
        }

        // a bonded ally of his, not himself
        public static bool Guest(CharacterBody haku, CharacterBody body)
        {
            // The same body is never its own guest; the bond itself is decided by
            // KizunaGifts.Receives.
            return haku && body && haku != body && KizunaGifts.Receives(haku, body);
        }

        public static CharacterBody HakuOf(IceMirror mirror)
        {
            var owner = mirror ? mirror.Owner : null;
            // Null when the mirror is gone or its owner carries no CharacterBody, which makes
            // Guest and CanEnter fail.
            return owner ? owner.GetComponent<CharacterBody>() : null;
        }

        public static bool CanEnter(IceMirror mirror, CharacterBody body)
        {
            // A mirror that is Going is on its way out and takes no one new.
            if (!mirror || mirror.Going || !body) return false;
            var health = body.healthComponent;
            if (!health || !health.alive) return false;
            var haku = HakuOf(mirror);
            if (!Guest(haku, body)) return false;

            if (body.HasBuff(HakuBuffs.mirrorBuff)) return false;   // not while inside another
            // lockoutBuff is added for 4 s in GuestInMirror.OnExit, so a player who just left
            // cannot step straight back in.
            if (body.HasBuff(HakuBuffs.lockoutBuff)) return false;  // not straight back in

            var state = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // Only the main state counts, so entering never cuts off a dash, skill or other state
            // on the Body machine.
            return state && state.IsInMainState();                  // walking around, not dashing or such
        }

        // walking up to an ally's mirror and stepping in
        static void FixedUpdate()
        {
            // Outside a run there are no mirrors or bodies to check.
            if (!Run.instance) return;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                var body = user?.cachedBody;
                // Only the client with authority over the body acts, and only on the frame
                // interact is first pressed, so holding the key enters once.
                if (!body || !body.hasEffectiveAuthority || !body.inputBank || !body.inputBank.interact.justPressed) continue;

                // his own interactor: his mirror is the front one and may be just out of reach
                var driver = body.GetComponent<InteractionDriver>();
                var interactor = body.GetComponent<Interactor>();
                if (!driver || !interactor) continue;

                var target = driver.currentInteractable;
                var mirror = target ? target.GetComponent<IceMirror>() : null;
                // Any other focused interactable wins, so chests and the like still work beside a
                // mirror.
                if (target && !mirror) continue; // something else that he is focused on

                // With nothing in focus, fall back to the nearest enterable mirror within 7 m,
                // since his own mirror may be just out of the interactor's reach.
                if (!mirror) mirror = Nearest(body);
                if (!mirror || mirror.Owner == body.gameObject || !CanEnter(mirror, body)) continue;

                var state = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                // CanEnter already required the main state, so a PrioritySkill interrupt is enough
                // to replace it.
                if (state) state.SetInterruptState(new GuestInMirror { mirrorObject = mirror.gameObject }, InterruptPriority.PrioritySkill);
            }
        }

        // the nearest mirror of a bonded ally that he can step into
        static IceMirror Nearest(CharacterBody body)
        {
            IceMirror best = null;
            // The bound starts at 49, so only mirrors within 7 m qualify, and each match tightens
            // it. For example, mirrors at 5 m (25) then 3 m (9) leave the 3 m one. With <=, an
            // equal distance goes to the later mirror.
            float bestSqr = 49f; // 7 m
            foreach (var mirror in IceMirror.all)
            {
                if (!mirror || mirror.Owner == body.gameObject || !CanEnter(mirror, body)) continue;
                float d = (mirror.Center - body.corePosition).sqrMagnitude;
                if (d <= bestSqr)
                {
                    best = mirror;
                    bestSqr = d;
                }
            }
            return best;
        }

        // nearby local players can spot a guest's mirror, through the walls like his own
        public static bool ShownToLocal(IceMirror mirror)
        {
            // True when any local player bonded to the owner is inside a guest state, in any of
            // his mirrors, or within showRange of this mirror's center.
            var haku = HakuOf(mirror);
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                var body = user?.cachedBody;
                if (!body || !Guest(haku, body)) continue;

                var state = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                if (state && state.state is GuestInMirror) return true; // inside: he is in it with them

                if ((body.corePosition - mirror.Center).sqrMagnitude <= showRange * showRange) return true;
            }
            return false;
        }

        // test command with an ally Haku
        // haku_gift mirror       one of his mirrors, where the player is aiming
        // haku_gift dome         he raises his dome, facing the player
        // haku_gift kill         he dies
        // haku_gift limit        7 of his mirrors in a row
        [ConCommand(commandName = "haku_gift", flags = ConVarFlags.ExecuteOnServer, helpText = "haku_gift <mirror|dome|kill|limit>: the ally Haku, to test his gift")]
        static void LabCommand(ConCommandArgs args)
        {
            // Null when the command has no sender master, which the check below reports.
            var body = args.senderMasterObject ? args.senderMasterObject.GetComponent<CharacterMaster>().GetBody() : null;

            CharacterBody haku = null;
            // If several ally Hakus exist, the last one in the master list is used.
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                var other = master ? master.GetBody() : null;
                if (other && other != body && HakuSurvivor.IsHaku(other)) haku = other;
            }
            // Spawning projectiles and forcing states here needs the server, so the command only
            // runs there.
            if (!body || !haku || !NetworkServer.active)
            {
                UnityEngine.Debug.Log("haku_gift: needs a player and an ally Haku (kizuna_test haku)");
                return;
            }

            string what = args.Count > 0 ? args[0] : "mirror";
            if (what == "mirror" || what == "limit")
            {
                // "limit" fires 7 mirrors, and every other accepted word fires one.
                int count = what == "limit" ? 7 : 1;
                var aim = body.inputBank ? body.inputBank.GetAimRay() : new Ray(body.corePosition, body.transform.forward);
                for (int i = 0; i < count; i++)
                {
                    // Points run along the aim ray at 8, 11, 14 m and so on, up to 26 m for the
                    // seventh, each passed through Targets.Ground before use.
                    Vector3 at = Targets.Ground(aim.GetPoint(8f + i * 3f), 20f);
                    Vector3 away = body.footPosition - at;
                    // Flattened so the mirror faces the player level; under 0.1 m apart it faces
                    // world forward instead.
                    away.y = 0f;

                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = HakuAssets.mirrorProjectile,
                        position = at,
                        rotation = Quaternion.LookRotation(away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward),
                        owner = haku.gameObject,
                        damage = haku.damage
                    });
                }
                UnityEngine.Debug.Log($"haku_gift: {count} mirror(s) for {haku.name}");
            }
            else if (what == "dome")
            {
                // straight onto his Dome machine, aimed at the player
                var state = EntityStateMachine.FindByCustomName(haku.gameObject, "Dome");
                // His aim is turned toward the player first, so RaiseDome reads that direction
                // when it starts.
                if (haku.inputBank && body) haku.inputBank.aimDirection = (body.corePosition - haku.inputBank.aimOrigin).normalized;
                // Death priority overrides whatever his Dome machine is running.
                if (state) state.SetInterruptState(new RaiseDome(), InterruptPriority.Death);
                UnityEngine.Debug.Log($"haku_gift: dome, {IceMirror.Of(haku.gameObject).Count} mirror(s) of his standing");
            }
            else if (what == "kill")
            {
                // Killing him makes StillThere false for any guest, which sends them out.
                haku.healthComponent.Suicide(null, null);
                UnityEngine.Debug.Log("haku_gift: Haku killed");
            }
        }
    }

    // inside a bonded ally's mirror: there with him, and the exit stays his power
    public class GuestInMirror : BaseState
    {
        /// <summary>
        /// Set by the interrupt and serialized, so every copy of this state can resolve the same
        /// mirror.
        /// </summary>
        public GameObject mirrorObject;

        IceMirror mirror;
        GameObject haku;

        CharacterModel model;
        HurtBoxGroup hurtBoxes;
        InteractionDriver driver;
        MirrorIndicator indicator;
        /// <summary>
        /// Records whether this state created the indicator, so OnExit removes only one it added.
        /// </summary>
        bool addedIndicator;
        /// <summary>
        /// Tracks whether this state's anti-gravity count is applied, so SetGravity adds and
        /// removes it exactly once.
        /// </summary>
        bool gravityOff;
        bool leaving;

        /// <summary>
        /// Cached exit point and facing, kept so Leave still has somewhere to put them after the
        /// mirror is gone.
        /// </summary>
        Vector3 outside;
        Vector3 facing;

        public override void OnEnter()
        {
            base.OnEnter();

            // This runs on every copy of the state, so visuals and server buffs happen here for
            // all, while movement stays with the authority below.
            mirror = mirrorObject ? mirrorObject.GetComponent<IceMirror>() : null;
            haku = mirror ? mirror.Owner : null;
            Remember();

            var visual = GetModelTransform();
            model = visual ? visual.GetComponent<CharacterModel>() : null;
            hurtBoxes = visual ? visual.GetComponent<HurtBoxGroup>() : null;
            // These counters are undone one-for-one in OnExit, which leaves other sources of
            // invisibility or hurtbox hiding intact.
            if (model) model.invisibilityCount++;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter++;

            if (NetworkServer.active)
            {
                // mirrorBuff is what CanEnter checks to refuse a second mirror while inside one.
                characterBody.AddBuff(HakuBuffs.mirrorBuff);
                // nothing in the ice can hurt him
                characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);

                var hakuBody = haku ? haku.GetComponent<CharacterBody>() : null;
                if (hakuBody) KizunaGifts.Give(hakuBody, characterBody, 6f);
            }

            // Not transmitted, since each copy of the state spawns its own ripple.
            if (mirror && HakuAssets.rippleEffect)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                {
                    origin = mirror.Center,
                    rotation = mirror.transform.rotation,
                    scale = 1f
                }, false);
            Util.PlaySound(HakuSounds.flash, gameObject);

            // Input, gravity, the indicator and the teleport belong to the owning client only.
            if (!isAuthority) return;

            // no other interactables while inside
            driver = GetComponent<InteractionDriver>();
            if (driver) driver.enabled = false;

            SetGravity(false);

            indicator = GetComponent<MirrorIndicator>();
            if (!indicator)
            {
                indicator = gameObject.AddComponent<MirrorIndicator>();
                addedIndicator = true;
            }
            indicator.owner = haku;          // whoseever mirror they are in
            indicator.guest = true;

            // Velocity is cleared after the teleport so no momentum carries into the mirror.
            if (mirror) TeleportHelper.TeleportBody(characterBody, mirror.InsidePoint);
            if (characterMotor) characterMotor.velocity = Vector3.zero;

            Log.Info($"[HakuGift] {characterBody.name} into a mirror of {(haku ? haku.name : "nobody")}");
        }

        // where he steps out, and the way he is facing in it
        void Remember()
        {
            if (!mirror) return;
            outside = mirror.OutsidePoint;
            facing = mirror.Facing;
        }

        void SetGravity(bool on)
        {
            // Returns early when already in the requested state. Two SetGravity(false) calls
            // therefore add one count, not two.
            if (!characterMotor || gravityOff == !on) return;
            gravityOff = !on;

            var parameters = characterMotor.gravityParameters;
            // A count rather than a flag, so other anti-gravity sources on the motor are kept.
            parameters.channeledAntiGravityGranterCount += on ? -1 : 1;
            characterMotor.gravityParameters = parameters;
        }

        bool StillThere()
        {
            // False once the mirror is gone or leaving, or its owner is missing or dead.
            if (!mirror || mirror.Going || !haku) return false;
            var health = haku.GetComponent<HealthComponent>();
            return health && health.alive;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // After Leave, the next state is already queued, so nothing more is done here.
            if (!isAuthority || leaving) return;

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero; // held still inside
            }

            bool alive = StillThere();
            // While the mirror stands, the exit point follows it; once it is gone, the last cached
            // values stay.
            if (alive) Remember();

            var aimed = alive ? Aimed() : null;
            if (indicator) indicator.aimed = aimed;

            // Presses in the first 0.25 s are ignored. fixedAge is never reset by Travel, so the 6
            // s cap covers the whole stay. For example, interact at 1 s with another mirror aimed
            // travels, and with none aimed leaves.
            bool interacted = fixedAge >= 0.25f && inputBank && inputBank.interact.justPressed;
            if ((!alive || fixedAge >= 6f) || (inputBank && fixedAge >= 0.25f && inputBank.jump.justPressed) || (interacted && !aimed))
                Leave(alive ? "out" : "its mirror gone");
            else if (aimed && (interacted || (inputBank && inputBank.skill3.justPressed)))
                Travel(aimed);
        }

        // another of the owner's mirrors that he is pointing at, by where his camera is rather than where he stands in it
        IceMirror Aimed()
        {
            // The camera position is used when a rig follows this body, so the angle matches what
            // the player sees rather than the hidden body inside the ice.
            var aim = GetAimRay();
            var eye = aim.origin;
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.target == gameObject && rig.sceneCam)
                {
                    eye = rig.sceneCam.transform.position;
                    break;
                }
            }

            IceMirror best = null;
            // The smallest angle under 35 degrees wins; mirrors at 10 and 20 degrees off yield the
            // 10 degree one.
            float bestAngle = 35f; // how far off his aim he may be and still mean it
            // Only the same owner's mirrors are candidates, and the one already occupied is
            // skipped.
            foreach (var other in IceMirror.Of(haku))
            {
                if (other == mirror) continue;
                float angle = Vector3.Angle(aim.direction, other.Center - eye);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    best = other;
                }
            }
            return best;
        }

        // between the owner's mirrors, mid-dash: in over there
        void Travel(IceMirror to)
        {
            // Falls back to the body position if the current mirror is already gone.
            var from = mirror ? mirror.Center : characterBody.corePosition;
            HakuShots.Visual(HakuShots.Look.Dash, from, to.Center, 0.12f);

            if (HakuAssets.rippleEffect)
            {
                // Transmitted, since Travel runs only on the authority and other clients would not
                // otherwise see it.
                if (mirror) EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData { origin = from, rotation = mirror.transform.rotation, scale = 1f }, true);
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData { origin = to.Center, rotation = to.transform.rotation, scale = 1f }, true);
            }
            if (HakuAssets.flashSound) EffectManager.SimpleSoundEffect(HakuAssets.flashSound.index, to.Center, true);

            // Both the component and the serialized object are updated, then the exit point is
            // refreshed for the new mirror.
            mirror = to;
            mirrorObject = to.gameObject;
            Remember();
            TeleportHelper.TeleportBody(characterBody, to.InsidePoint);
        }

        // back onto the ice, mirror or no
        void Leave(string why)
        {
            leaving = true;

            // A zero point means Remember never ran, so the player leaves from their feet.
            var at = outside != Vector3.zero ? outside : characterBody.footPosition;
            var forward = facing.sqrMagnitude > 0.01f ? facing : (characterDirection ? characterDirection.forward : transform.forward);
            Log.Info($"[HakuGift] {characterBody.name} out of the mirror ({why}) after {fixedAge:0.0} s");

            // Hands the exit point and direction to GuestExit; this state's OnExit then undoes
            // everything OnEnter applied.
            outer.SetNextState(new GuestExit { from = at, forward = forward });
        }

        public override void OnExit()
        {
            if (model) model.invisibilityCount--;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter--;

            // a moment of safety on the way out, then no going straight back in
            if (NetworkServer.active)
            {
                characterBody.RemoveBuff(HakuBuffs.mirrorBuff);
                characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                // Permanent invincibility is swapped for 1 s of cover, plus the 4 s lockout that
                // CanEnter checks.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1f);
                characterBody.AddTimedBuff(HakuBuffs.lockoutBuff, 4f);
            }

            if (isAuthority)
            {
                SetGravity(true);
                if (driver) driver.enabled = true;
                if (indicator)
                {
                    indicator.aimed = null;
                    // A pre-existing indicator is only cleared, not destroyed.
                    if (addedIndicator) Destroy(indicator);
                }
            }

            base.OnExit();
        }

        /// <summary>
        /// Only death-level interrupts can pull a guest out early; the normal way out is Leave.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written so remote copies get the mirror; the order must match OnDeserialize.
            writer.Write(mirrorObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            mirrorObject = reader.ReadGameObject();
        }
    }

    // stepping out of the mirror and leaping ahead of where he was facing in it
    public class GuestExit : BaseState
    {
        /// <summary>
        /// Seconds before the machine returns to its main state.
        /// </summary>
        const float duration = 0.3f;

        public Vector3 from;
        public Vector3 forward;

        public override void OnEnter()
        {
            base.OnEnter();

            Util.PlaySound(HakuSounds.flash, gameObject);
            // Placed 1.2 m up and 1 m behind the exit point, at the mirror face the player leaves
            // through.
            if (HakuAssets.rippleEffect)
                EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                {
                    origin = from + Vector3.up * 1.2f - forward * 1f,
                    rotation = Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward : Vector3.forward),
                    scale = 1f
                }, false);

            if (!isAuthority) return;

            // Flattened to a level direction; if that is nearly zero, the body's own forward is
            // used.
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;

            TeleportHelper.TeleportBody(characterBody, from);
            if (characterDirection) characterDirection.forward = forward;

            if (characterMotor)
            {
                // Ungrounding first keeps the motor from snapping the body back to the ground
                // before the launch takes.
                characterMotor.Motor.ForceUnground(0.1f);
                // The launch is 12 m/s along the facing and 9 m/s up.
                characterMotor.velocity = forward * 12f + Vector3.up * 9f;
            }

            LaunchFlight.Begin(characterBody, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, after 0.3 s.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// For the first 0.18 s only PrioritySkill or higher can interrupt the leap, and after that
        /// anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < 0.18f ? InterruptPriority.PrioritySkill : InterruptPriority.Any;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written in the same order OnDeserialize reads them back.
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
