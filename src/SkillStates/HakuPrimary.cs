/*
 * Routes the stepped primary into one of three follow-on states on the authority, then hands off
 * at once. Inside a mirror it becomes a volley. In the air, looking down with an unspent air
 * chain, it becomes a dive kick on the Body machine. Otherwise it becomes a senbon throw whose
 * index comes from the step that the stepped skill def sets. The step is serialized so every copy
 * of the state picks the same throw.
 */
using EntityStates;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    // The primary: four stepped throws, right and left hand, on the ground and in the air.
    public class HakuPrimary : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public int step;
        public static readonly string[] throws = new[] { "SweepRight", "SweepLeft", "AirSweepRight", "AirSweepLeft" };

        public void SetStep(int i)
        {
            step = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // Only the authority chooses the next state; other copies just enter and wait.
            if (!isAuthority) return;

            // Inside a mirror, the primary is a volley instead.
            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");

            if (bodyMachine && bodyMachine.state is InMirror)
            {
                outer.SetNextState(new MirrorVolley());
                return;
            }

            // In the air, looking down, the first press of the chain is a dive kick.
            if (!isGrounded && bodyMachine)
            {
                AirChain chain = AirChain.Get(gameObject);

                // Setting spent here means only the first press of an air chain dives; later
                // presses fall through to a throw.
                if (!chain.spent && AirChain.LookingDown(GetAimRay().direction, 35f))
                {
                    chain.spent = true;

                    // The dive kick runs on the Body machine, while this machine returns to main
                    // so the primary is free again.
                    bodyMachine.SetInterruptState(new DiveKick(), InterruptPriority.Skill);
                    outer.SetNextStateToMain();
                    return;
                }
            }

            // The step wraps over the four throws: step 5 gives 5 % 4 = 1, SweepLeft.
            outer.SetNextState(new SenbonThrow { throwIndex = step % throws.Length });
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order here must match the read order in OnDeserialize.
            writer.Write(step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadInt32();
        }
    }
}
