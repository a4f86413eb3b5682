/*
 * Enters a mirror dome through one of its slots. While inside, the character is hidden, its
 * hurtboxes are off, the server grants buffs, and the authority holds it in place with gravity
 * off. When the time runs out it hands off to ExitMirror at the slot it entered by. OnExit undoes
 * each counter and buff and adds a short invincibility and a lockout. domeObject and entry are
 * serialized so every copy resolves the same dome and slot.
 */
using EntityStates;
using HakuMod.Modules;
using HakuMod.Survivors.Haku;
using HakuMod.Survivors.Haku.Components;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    // Into the dome. Here is the same enter-and-exit as the pane: invisible, the
    // ripple flashed, a moment out of the world while the dome dances, set down at
    // the slot she went in by, and the mirror says no for a while after.
    public class MirrorDance : BaseState
    {
        public GameObject domeObject;
        public int entry;

        MirrorDome dome;
        CharacterModel model;
        HurtBoxGroup hurtBoxes;
        InteractionDriver driver;
        float duration;
        Vector3 diveIn;
        Vector3 diveOut;

        public override void OnEnter()
        {
            base.OnEnter();

            dome = domeObject ? domeObject.GetComponent<MirrorDome>() : null;
            // This is a client estimate: 8 slots give 8 * 0.1 + 0.25 = 1.05 s, and no dome gives
            // 0.3 s; the server replaces it with the dance's own length.
            duration = dome ? dome.slots.Length * 0.1f + 0.25f : 0.3f;

            Transform modelTransform = GetModelTransform();
            model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            hurtBoxes = modelTransform ? modelTransform.GetComponent<HurtBoxGroup>() : null;

            // Each increment here is matched by a decrement in OnExit, so other hiders of the
            // model keep their count.
            if (model) model.invisibilityCount++;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter++;

            Util.PlaySound(HakuSounds.flash, gameObject);

            StormVoice.Say(gameObject, HakuVoiceLines.Dance, 1f, true);

            // Without a dome or a slot she dives and comes out where she stands.
            diveIn = characterBody.footPosition;
            // From the panel straight in.
            if (dome && entry >= 0 && entry < dome.slots.Length)
            {
                MirrorDome.Slot chosen = dome.slots[entry];
                // The dive point sits 0.6 units behind the slot's foot along its normal, and
                // diveOut points inward. With no valid slot, diveOut stays zero and ExitMirror
                // falls back to the transform's forward.
                diveIn = chosen.foot - chosen.normal * 0.6f;
                diveOut = -chosen.normal;

                if (HakuAssets.rippleEffect)
                    EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                    {
                        origin = chosen.center,
                        rotation = chosen.rotation,
                        scale = 2f,
                    }, false);
            }

            if (NetworkServer.active)
            {
                characterBody.AddBuff(HakuBuffs.mirrorBuff);
                characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);

                // On the server, the length comes from Dance's return value plus 0.1 s.
                if (dome) duration = dome.Dance(characterBody, entry) + 0.1f;
            }

            if (!isAuthority) return;

            driver = GetComponent<InteractionDriver>();
            if (driver) driver.enabled = false;

            SetGravity(false);

            if (dome)
            {
                // The teleport happens only when there is a dome; without one she stays where she
                // stands.
                TeleportHelper.TeleportBody(characterBody, diveIn);
            }

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }
        }

        bool gravityOff;

        void SetGravity(bool on)
        {
            // The gravityOff guard keeps the anti-gravity count changing once per direction, so a
            // repeated call is a no-op and the count cannot drift.
            if (!characterMotor || gravityOff == !on) return;
            gravityOff = !on;

            CharacterGravityParameters p = characterMotor.gravityParameters;
            p.channeledAntiGravityGranterCount += on ? -1 : 1;
            characterMotor.gravityParameters = p;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!isAuthority) return;

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }

            // If the dome is gone she leaves at once. She exits 0.1 units above the dive point,
            // facing -diveOut, the slot's outward normal.
            if (fixedAge >= duration || !dome)
            {
                outer.SetNextState(new ExitMirror { from = diveIn + Vector3.up * 0.1f, forward = -diveOut });
            }
        }

        public override void OnExit()
        {
            if (model) model.invisibilityCount--;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter--;

            if (NetworkServer.active)
            {
                characterBody.RemoveBuff(HakuBuffs.mirrorBuff);
                characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);

                // The permanent buffs are swapped for 1 s of invincibility and a 4 s lockout.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1f);
                characterBody.AddTimedBuff(HakuBuffs.lockoutBuff, 4f);
            }

            if (isAuthority)
            {
                SetGravity(true);

                if (driver) driver.enabled = true;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only death can interrupt the dance.
            return InterruptPriority.Death;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(domeObject);
            writer.Write(entry);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            domeObject = reader.ReadGameObject();
            entry = reader.ReadInt32();
        }
    }
}
