/*
 * Builds skill slots, families and defs for a body. ClearGenericSkills strips the clone's skills.
 * CreateGenericSkillWithSkillFamily adds a GenericSkill with its own empty, queued family and,
 * when given a SkillSlot, sets it on the SkillLocator. CreateSkillDef copies a SkillDefInfo into a
 * queued def, and the Add*Skills methods append defs to a slot's family as variants. A slot must
 * be created before defs are added to it.
 */
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HakuMod.Modules
{
    public static class Skills
    {
        public static void ClearGenericSkills(GameObject body)
        {
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);
            SkillLocator locator = body.GetComponent<SkillLocator>();
            // Slots are nulled so the locator holds no destroyed skill until new ones are set.
            if (locator) locator.primary = locator.secondary = locator.utility = locator.special = null;
        }

        // a slot's skill with its own family, wired into the SkillLocator
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject body, SkillSlot slot)
        {
            // The family and skill name join the body name, the slot name and "Family", so a body
            // "XBody" with Primary gives "XBodyPrimaryFamily".
            GenericSkill skill = CreateGenericSkillWithSkillFamily(body, body.name + slot + "Family", false);
            SkillLocator locator = body.GetComponent<SkillLocator>();
            // Slot values other than these four leave the locator untouched, though the skill
            // still exists.
            switch (slot)
            {
                case SkillSlot.Primary: locator.primary = skill; break;
                case SkillSlot.Secondary: locator.secondary = skill; break;
                case SkillSlot.Utility: locator.utility = skill; break;
                case SkillSlot.Special: locator.special = skill; break;
            }
            return skill;
        }

        // The skill is named after its family, so it can be found by that name (the dome is).
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject body, string familyName, bool hidden)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            // Starts with no variants; AddSkillsToFamily grows the array one def at a time.
            family.variants = new SkillFamily.Variant[0];
            Content.AddSkillFamily(family);

            GenericSkill skill = body.AddComponent<GenericSkill>();
            skill.skillName = familyName;
            skill.hideInCharacterSelect = hidden;
            // Set through the backing field to the same family object, so variants added later
            // through the locator appear in this skill.
            skill._skillFamily = family;
            return skill;
        }

        public static SkillDef CreateSkillDef(SkillDefInfo info) => CreateSkillDef<SkillDef>(info);

        public static T CreateSkillDef<T>(SkillDefInfo info) where T : SkillDef
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.skillName = info.skillName;
            // The def's object name is the skill name too.
            def.name = info.skillName;
            def.skillNameToken = info.skillNameToken;
            def.skillDescriptionToken = info.skillDescriptionToken;
            def.icon = info.skillIcon;
            def.activationState = info.activationState;
            def.activationStateMachineName = info.activationStateMachineName;
            def.interruptPriority = info.interruptPriority;
            def.baseRechargeInterval = info.baseRechargeInterval;
            def.baseMaxStock = info.baseMaxStock;
            def.rechargeStock = info.rechargeStock;
            def.requiredStock = info.requiredStock;
            def.stockToConsume = info.stockToConsume;
            def.fullRestockOnAssign = info.fullRestockOnAssign;
            def.mustKeyPress = info.mustKeyPress;
            def.isCombatSkill = info.isCombatSkill;
            def.canceledFromSprinting = info.canceledFromSprinting;
            def.cancelSprintingOnActivation = info.cancelSprintingOnActivation;
            // Queued in Content on creation, whether or not it is ever added to a family.
            Content.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// Needs the slot made by CreateGenericSkillWithSkillFamily; when that slot is null,
        /// reading primary.skillFamily throws.
        /// </summary>
        public static void AddPrimarySkills(GameObject body, params SkillDef[] defs) => AddSkillsToFamily(body.GetComponent<SkillLocator>().primary.skillFamily, defs);
        public static void AddSecondarySkills(GameObject body, params SkillDef[] defs) => AddSkillsToFamily(body.GetComponent<SkillLocator>().secondary.skillFamily, defs);
        public static void AddUtilitySkills(GameObject body, params SkillDef[] defs) => AddSkillsToFamily(body.GetComponent<SkillLocator>().utility.skillFamily, defs);
        public static void AddSpecialSkills(GameObject body, params SkillDef[] defs) => AddSkillsToFamily(body.GetComponent<SkillLocator>().special.skillFamily, defs);

        public static void AddSkillsToFamily(SkillFamily family, params SkillDef[] defs)
        {
            foreach (SkillDef def in defs)
            {
                // The array grows by one per def and keeps order: defs passed as A, B end up last
                // as A, then B.
                Array.Resize(ref family.variants, family.variants.Length + 1);
                family.variants[family.variants.Length - 1] = new SkillFamily.Variant { skillDef = def };
            }
        }
    }

    public class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        /// <summary>
        /// The defaults describe a one-charge skill on a one-second cooldown that spends its
        /// charge, fully restocks when assigned and stops sprinting.
        /// </summary>
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool fullRestockOnAssign = true;
        public bool mustKeyPress;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;

        /// <summary>
        /// Starts from the defaults above; callers set fields one by one.
        /// </summary>
        public SkillDefInfo() { }

        // a primary: no cooldown nor stock spent, held down; agile ones don't stop sprinting
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon,
            SerializableEntityStateType activationState, string activationStateMachineName, bool agile)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            // Only these four fields differ from the defaults; mustKeyPress and
            // canceledFromSprinting stay false, and baseMaxStock stays 1.
            baseRechargeInterval = 0f;
            requiredStock = 0;
            stockToConsume = 0;
            cancelSprintingOnActivation = !agile;
        }
    }

    // The senbon's stepped def: the game's SteppedSkillDef keeps the step per GenericSkill (per slot),
    // so throws fired from a mirror through the same slot continue its cycle.
    public class SlotSteppedSkillDef : SteppedSkillDef
    {
    }
}
