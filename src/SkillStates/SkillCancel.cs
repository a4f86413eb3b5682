using UnityEngine;
using RoR2;
using EntityStates;

namespace HakuMod.Survivors.Haku.SkillStates
{
    // Whether the player asks for another skill while a hold state runs: a held button counts for
    // a ready skill.
    internal static class SkillCancel
    {
        public static bool Requested(SkillLocator skills, InputBankTest inputs, bool heldCounts)
        {
            if (!skills || !inputs) return false;

            return Wants(skills.primary, inputs.skill1, heldCounts)
                || Wants(skills.secondary, inputs.skill2, heldCounts)
                || Wants(skills.utility, inputs.skill3, heldCounts)
                || Wants(skills.special, inputs.skill4, heldCounts);
        }

        private static bool Wants(GenericSkill skill, InputBankTest.ButtonState button, bool heldCounts)
        {
            if (!skill || !button.down) return false;

            // A press already claimed counts again only where holding counts and the skill takes
            // held input.
            if (button.hasPressBeenClaimed && (skill.mustKeyPress || !heldCounts)) return false;

            // A skill that is not ready never counts, so a held button does not cancel into
            // nothing.
            return skill.IsReady();
        }

        // Returns the weapon state machine to idle if it runs anything but its main state.
        public static void CancelCombo(GameObject body)
        {
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body, "Weapon");
            if (weapon && !weapon.IsInMainState()) weapon.SetState(new Idle());
        }
    }
}
