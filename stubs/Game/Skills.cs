// Stand-in for RoR2's skills (RoR2.Skills.SkillDef/SteppedSkillDef/SkillFamily/SkillCatalog, GenericSkill, SkillLocator):
// stocks, recharge and execution on the machine the def names, as the game does.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
            && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(ref activationState);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
            EntityStateMachine machine = skillSlot.stateMachine;
            if (canceledFromSprinting && skillSlot.characterBody && skillSlot.characterBody.isSprinting && machine
                && machine.state != null && machine.state.GetType() == activationState.stateType)
                machine.SetNextStateToMain();
        }
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public class InstanceData : BaseSkillInstanceData { public int step; public float stepResetTimer; }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter && skillSlot.skillInstanceData is InstanceData data) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            data.step++;
            if (data.step >= stepCount) data.step = 0;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            if (skillSlot.CanExecute()) data.stepResetTimer += deltaTime;
            else data.stepResetTimer = 0f;
            if (data.stepResetTimer > stepGraceDuration) data.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        /// <summary>
        /// Always the first variant here, while the game picks the variant at the family's default
        /// variant index.
        /// </summary>
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public string skillName;
        public bool hideInCharacterSelect;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int maxStock { get; set; } = 1;
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }
        public float cooldownScale { get; set; } = 1f;
        public float flatCooldownReduction { get; set; }

        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => CalculateFinalRechargeInterval();
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public Sprite icon => skillDef ? skillDef.icon : null;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : "";

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            AssignDefault();
        }

        private void AssignDefault()
        {
            SkillDef def = skillFamily ? skillFamily.defaultSkillDef : null;
            if (!def || skillDef) return;
            skillDef = def;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            skillInstanceData = def.OnAssigned(this);
            // Max stock comes only from the def's base value here, while in the game extra stock
            // granted by the body is added on top.
            maxStock = def.baseMaxStock;
            if (def.fullRestockOnAssign) stock = maxStock;
        }

        private void FixedUpdate()
        {
            if (!skillDef) AssignDefault();
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        public float CalculateFinalRechargeInterval() =>
            Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));

        public void RunRecharge(float dt)
        {
            if (!skillDef || stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }

        public void RestockSteplike()
        {
            if (skillDef) stock += skillDef.rechargeStock;
            rechargeStopwatch = 0f;
            if (stock >= maxStock) stock = maxStock;
        }

        public void Reset() { rechargeStopwatch = 0f; stock = maxStock; }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public void OnExecute() => skillDef.OnExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }
    }
}
