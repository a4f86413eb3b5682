/*
 * Builds the AI master for Haku's body and gives it a fixed list of skill drivers. It creates a
 * blank master, tunes how its aim follows a target, and then adds the drivers from the special
 * down to the primary. A catch-all chase driver goes last. The base AI tries the drivers in the
 * order they were added and uses the first one whose conditions hold. The order of the calls in
 * Init is therefore the AI's priority list.
 */
using HakuMod.Modules;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace HakuMod.Survivors.Haku
{
    public static class HakuAI
    {
        public static void Init(GameObject bodyPrefab, string masterName)
        {
            GameObject aiMasterPrefab = Prefabs.CreateBlankMasterPrefab(bodyPrefab, masterName);

            BaseAI baseAI = aiMasterPrefab.GetComponent<BaseAI>();
            // Short damping and a high maximum speed let the aim snap onto the target quickly,
            // which the primary needs because it fires without aim confirmation.
            baseAI.aimVectorDampTime = 0.1f;
            baseAI.aimVectorMaxSpeed = 360f;

            // Usable from 0 to 38 units, with line of sight and the skill ready; being first, it
            // wins whenever those hold.
            AISkillDriver fubuki = AddDriver(aiMasterPrefab, "Use Special Tsubame Fubuki", SkillSlot.Special,
                0f, 38f, true);
            fubuki.buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;

            AISkillDriver sensatsu = AddDriver(aiMasterPrefab, "Use Secondary Sensatsu Suisho", SkillSlot.Secondary,
                0f, 28f, true);
            sensatsu.buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;

            // The 6 unit minimum keeps the mirror from being chosen against an adjacent enemy. An
            // enemy at 4 units skips this driver and falls to the primary back-off.
            AISkillDriver mirror = AddDriver(aiMasterPrefab, "Use Utility Ice Mirror", SkillSlot.Utility, 6f, 38f,
                true);
            mirror.buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;
            // Keeps the mirror driver active for 0.6 s once chosen, so the AI does not re-evaluate
            // before the tapped input registers.
            mirror.driverUpdateTimerOverride = 0.6f;

            // The primary drivers pass requireSkillReady false, so they stay selectable whatever
            // the stock. They split at 10 units: at 8 units Haku flees while firing, and at 20 he
            // strafes.
            AISkillDriver senbonBack = AddDriver(aiMasterPrefab, "Use Primary Senbon Back Off", SkillSlot.Primary,
                0f, 10f, true, false);
            senbonBack.movementType = AISkillDriver.MovementType.FleeMoveTarget;

            AISkillDriver senbonRange = AddDriver(aiMasterPrefab, "Use Primary Senbon", SkillSlot.Primary,
                10f, 45f, true, false);
            senbonRange.movementType = AISkillDriver.MovementType.StrafeMovetarget;

            // Added last so it only takes over when nothing above matches, such as an enemy beyond
            // 45 units or out of sight.
            AddChase(aiMasterPrefab);
        }

        /// <summary>
        /// Shared defaults for every skill driver. Non-primary skills wait for aim confirmation,
        /// while the primary may fire as soon as it is selected. The line-of-sight flag governs
        /// both selection and activation.
        /// </summary>
        private static AISkillDriver AddDriver(GameObject master,
                                               string name,
                                               SkillSlot slot,
                                               float minDistance,
                                               float maxDistance,
                                               bool requireLineOfSight,
                                               bool requireSkillReady = true)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.requireSkillReady = requireSkillReady;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            driver.selectionRequiresTargetLoS = requireLineOfSight;
            driver.selectionRequiresOnGround = false;
            driver.selectionRequiresAimTarget = false;
            // -1 removes the cap on how often the driver can be picked.
            driver.maxTimesSelected = -1;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.activationRequiresTargetLoS = requireLineOfSight;
            driver.activationRequiresAimTargetLoS = false;
            driver.activationRequiresAimConfirmation = slot != SkillSlot.Primary;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.moveInputScale = 1f;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            return driver;
        }

        private static void AddChase(GameObject master)
        {
            // No skill, no distance limit and no sight requirement, so this driver can always be
            // selected.
            AISkillDriver chase = master.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.skillSlot = SkillSlot.None;
            chase.requireSkillReady = false;
            chase.minDistance = 0f;
            chase.maxDistance = float.PositiveInfinity;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chase.activationRequiresTargetLoS = false;
            chase.activationRequiresAimTargetLoS = false;
            chase.activationRequiresAimConfirmation = false;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.moveInputScale = 1f;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            chase.buttonPressType = AISkillDriver.ButtonPressType.Hold;
        }
    }
}
