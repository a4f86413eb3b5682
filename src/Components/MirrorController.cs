/*
 * Runs on the copy of the body with effective authority, once per fixed step. It first watches the
 * lockout buff for its end. Then, on a fresh interact press, it picks one entry. With nothing in
 * focus, it uses the orb's stop if that lies within orbReach; otherwise it takes an available ice
 * mirror, then an available mirror dome at its nearest slot. Each entry is set as an interrupt
 * state on the "Body" state machine at skill priority.
 */
using EntityStates;
using R2API;
using RoR2;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Bonds;
using HakuMod.Survivors.Haku.SkillStates;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    // lets the interact key take the body into an ice mirror, a mirror dome or the orb's stop when it is
    // within reach, and chimes when the mirror lockout ends
    public class MirrorController : MonoBehaviour
    {
        /// <summary>
        /// Checked against the squared gap to the core position, so 4 units becomes a limit of 16.
        /// </summary>
        const float orbReach = 4f;
        CharacterBody body;
        InputBankTest inputs;
        InteractionDriver driver;
        EntityStateMachine bodyMachine;
        /// <summary>
        /// The lockout state from the previous step; a change from true to false is what counts as
        /// the lockout ending.
        /// </summary>
        bool wasLocked;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            inputs = GetComponent<InputBankTest>();
            driver = GetComponent<InteractionDriver>();
        }

        void Start()
        {
            // The state machine is found by the custom name "Body"; if it is missing, FixedUpdate
            // never starts any entry.
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        // the lockout ending while the body is alive and out of a mirror chimes and ripples its mirrors
        void WatchLockout()
        {
            bool locked = body.HasBuff(HakuBuffs.lockoutBuff);
            // The lockout counts as ended only if the buff was present last step and is gone now,
            // the body is alive, and it is not already in a mirror.
            bool remounted = wasLocked && !locked && body.healthComponent && body.healthComponent.alive && !body.HasBuff(HakuBuffs.mirrorBuff);
            // This is stored before the player check, so AI bodies still track the edge even
            // though they get no chime.
            wasLocked = locked;

            CharacterMaster master = body.master;
            // Only bodies with a player controller get the sound and the ripples on each of their
            // mirrors.
            if (!remounted || !master || !master.playerCharacterMasterController) return;

            Util.PlaySound("Play_UI_cooldownRefresh", RoR2Application.instance.gameObject);
            if (HakuAssets.rippleEffect)
                foreach (IceMirror mirror in IceMirror.Of(gameObject))
                    EffectManager.SpawnEffect(HakuAssets.rippleEffect,
                                              new EffectData { origin = mirror.Center, rotation = mirror.transform.rotation, scale = 1.4f }, false);
        }

        void FixedUpdate()
        {
            if (body && body.hasEffectiveAuthority) WatchLockout();

            if (!body || !body.hasEffectiveAuthority || !inputs || !driver || !bodyMachine || !inputs.interact.justPressed) return;
            // Presses made while already in a mirror, dancing in a dome or in the intro are
            // ignored.
            if (bodyMachine.state is InMirror || bodyMachine.state is MirrorDance || bodyMachine.state is HakuIntro)
                return;

            GameObject interactable = driver.currentInteractable;
            if (!interactable)
            {   // no interactable: fall back to the orb when it is within reach
                if (MirrorStops.Orb(body, out Vector3 orbPoint, out CharacterBody _) && (orbPoint - body.corePosition).sqrMagnitude <= orbReach * orbReach)
                {
                    // A body under lockout or already in a mirror cannot enter the orb's stop; the
                    // press is used up either way.
                    if (body.HasBuff(HakuBuffs.lockoutBuff) || body.HasBuff(HakuBuffs.mirrorBuff)) return;
                    bodyMachine.SetInterruptState(new InMirror { stopKind = MirrorStop.Kind.Orb, stopPoint = orbPoint }, InterruptPriority.PrioritySkill);
                }
                return;
            }

            Interactor interactor = GetComponent<Interactor>();
            IceMirror mirror = interactable.GetComponent<IceMirror>();
            // A mirror on the focused object is checked before a dome, so it wins if both are
            // present.
            if (mirror && interactor && mirror.GetInteractability(interactor) == Interactability.Available)
            {
                bodyMachine.SetInterruptState(new InMirror { mirrorObject = mirror.gameObject }, InterruptPriority.PrioritySkill);
                return;
            }

            MirrorDome dome = interactable.GetComponent<MirrorDome>();
            if (dome && interactor && dome.GetInteractability(interactor) == Interactability.Available)
                bodyMachine.SetInterruptState(new MirrorDance { domeObject = dome.gameObject, entry = dome.NearestSlot(body.corePosition) },
                    InterruptPriority.PrioritySkill);
        }
    }
}
