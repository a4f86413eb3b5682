// Stand-in for RoR2's entity state core (EntityStates.*, RoR2.EntityStateMachine, NetworkStateMachine, EntityStateCatalog):
// machines run states through OnEnter/FixedUpdate/Update/OnExit with the game's pending-state and interrupt rules.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;
        private Type _type;
        public SerializableEntityStateType(Type stateType) { _type = null; _typeName = ""; this.stateType = stateType; }
        public Type stateType
        {
            get => _type ?? (string.IsNullOrEmpty(_typeName) ? null : _type = Type.GetType(_typeName));
            set { bool ok = value != null && value.IsSubclassOf(typeof(EntityState)); _type = ok ? value : null; _typeName = ok ? value.AssemblyQualifiedName : ""; }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; set; }
        public float fixedAge { get; set; }
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : NetworkServer.active;
        public EntityStateMachine.CommonComponentLocator commonComponents => outer.commonComponents;
        public CharacterBody characterBody => outer.commonComponents.characterBody;
        public CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        public CharacterDirection characterDirection => outer.commonComponents.characterDirection;
        public InputBankTest inputBank => outer.commonComponents.inputBank;
        public SkillLocator skillLocator => outer.commonComponents.skillLocator;
        public HealthComponent healthComponent => outer.commonComponents.healthComponent;
        public ModelLocator modelLocator => outer.commonComponents.modelLocator;
        public TeamComponent teamComponent => outer.commonComponents.teamComponent;
        public Rigidbody rigidbody => outer.commonComponents.rigidbody;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        public T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        public Component GetComponent(Type type) => outer.GetComponent(type);
        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public Animator GetModelAnimator() { Transform t = GetModelTransform(); return t ? t.GetComponent<Animator>() : null; }
        public AimAnimator GetAimAnimator() { Transform t = GetModelTransform(); return t ? t.GetComponent<AimAnimator>() : null; }
        public ChildLocator GetModelChildLocator() { Transform t = GetModelTransform(); return t ? t.GetComponent<ChildLocator>() : null; }
        public Transform FindModelChild(string childName) { ChildLocator l = GetModelChildLocator(); return l ? l.FindChild(childName) : null; }
        public Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);

        public void PlayAnimation(string layerName, string animationStateName) { Animator a = GetModelAnimator(); if (a) PlayAnimationOnAnimator(a, layerName, animationStateName); }
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) =>
            PlayAnimation(layerName, animationStateName, playbackRateParam, duration, 0f);
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition)
        {
            Animator a = GetModelAnimator();
            if (a) PlayAnimationOnAnimator(a, layerName, animationStateName, playbackRateParam, duration, transition);
        }
        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator a = GetModelAnimator();
            if (a) a.CrossFadeInFixedTime(animationStateName, crossfadeDuration, a.GetLayerIndex(layerName));
        }
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            Animator a = GetModelAnimator();
            if (!a) return;
            // The rate is set to one over duration whatever the clip's length, so it matches the
            // game only for a one-second clip; the game sets it to the clip's length divided by
            // duration, so any clip fills exactly duration.
            if (!string.IsNullOrEmpty(playbackRateParam)) a.SetFloat(playbackRateParam, duration > 0f ? 1f / duration : 1f);
            a.CrossFadeInFixedTime(animationStateName, crossfadeDuration, a.GetLayerIndex(layerName));
        }
        public static void PlayAnimationOnAnimator(Animator animator, string layerName, string animationStateName) =>
            animator.Play(animationStateName, animator.GetLayerIndex(layerName), 0f);
        public static void PlayAnimationOnAnimator(Animator animator, string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            int layer = animator.GetLayerIndex(layerName);
            // One over duration here, so a two-second clip played with duration 1 runs at rate 1
            // and takes two seconds; the game divides the clip's length by duration, which gives
            // rate 2 and a one-second play.
            if (!string.IsNullOrEmpty(playbackRateParam)) animator.SetFloat(playbackRateParam, duration > 0f ? 1f / duration : 1f);
            if (transition > 0f) animator.CrossFadeInFixedTime(animationStateName, transition, layer);
            else animator.Play(animationStateName, layer, 0f);
        }
    }

    public class Uninitialized : EntityState { }
    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed; damageStat = characterBody.damage;
            critStat = characterBody.crit; moveSpeedStat = characterBody.moveSpeed;
        }
        public bool isGrounded => characterMotor && characterMotor.isGrounded;
        public bool RollCrit() => characterBody && characterBody.RollCrit();
        public void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction != Vector3.zero)
            {
                if (snap) characterDirection.forward = aimRay.direction;
                characterDirection.moveVector = aimRay.direction;
            }
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public interface ISkillState { GenericSkill activatorSkillSlot { get; set; } }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseCharacterMain : BaseState
    {
        public Animator modelAnimator;
        public bool hasCharacterMotor, hasCharacterDirection, hasCharacterBody, hasInputBank, hasSkillLocator, hasModelAnimator;
        public bool useRootMotion;
        public Vector3 estimatedVelocity { get; private set; }
        private Vector3 previousPosition;
        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
            hasCharacterMotor = characterMotor; hasCharacterDirection = characterDirection; hasCharacterBody = characterBody;
            hasInputBank = inputBank; hasSkillLocator = skillLocator; hasModelAnimator = modelAnimator;
            previousPosition = transform.position;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Vector3 position = transform.position;
            estimatedVelocity = (position - previousPosition) / Time.fixedDeltaTime;
            previousPosition = position;
            UpdateAnimationParameters();
        }
        public virtual void UpdateAnimationParameters()
        {
            if (!hasModelAnimator || !modelAnimator) return;
            Vector3 flat = estimatedVelocity; flat.y = 0f;
            modelAnimator.SetBool("isMoving", flat.sqrMagnitude > 0.25f);
            modelAnimator.SetBool("isGrounded", isGrounded);
            modelAnimator.SetBool("isSprinting", hasCharacterBody && characterBody.isSprinting);
        }
    }

    public class GenericCharacterMain : BaseCharacterMain
    {
        public bool jumpInputReceived, sprintInputReceived;
        public Vector3 moveVector = Vector3.zero;
        public Vector3 aimDirection = Vector3.forward;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }
        public virtual void GatherInputs()
        {
            if (!hasInputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
        }
        public virtual void HandleMovements()
        {
            if (hasCharacterMotor && !useRootMotion) characterMotor.moveDirection = moveVector;
            if (hasCharacterDirection)
            {
                Vector3 face = hasCharacterBody && characterBody.shouldAim ? aimDirection : moveVector;
                face.y = 0f;
                characterDirection.moveVector = face;
            }
            ProcessJump();
        }
        public virtual void ProcessJump()
        {
            if (!hasCharacterMotor || !hasCharacterBody || !jumpInputReceived) return;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            float horizontal = characterBody.isSprinting ? characterBody.sprintingSpeedMultiplier : 1f;
            ApplyJumpVelocity(characterMotor, characterBody, horizontal, 1f);
            if (hasModelAnimator && modelAnimator)
            {
                int layer = modelAnimator.GetLayerIndex("Body");
                if (layer >= 0) modelAnimator.CrossFadeInFixedTime("Jump", 0.1f, layer);
            }
            characterMotor.jumpCount++;
        }
        /// <summary>
        /// The vault argument is ignored in this stub, while in the game it changes how the
        /// horizontal part of the jump velocity is built.
        /// </summary>
        public static void ApplyJumpVelocity(CharacterMotor motor, CharacterBody body, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            Vector3 velocity = motor.moveDirection;
            velocity.y = 0f;
            velocity *= body.moveSpeed * horizontalBonus;
            velocity.y = body.jumpPower * verticalBonus;
            motor.velocity = velocity;
            motor.Motor.ForceUnground();
        }
        public virtual void PerformInputs()
        {
            if (!isAuthority) return;
            if (hasSkillLocator && hasInputBank)
            {
                HandleSkill(skillLocator.primary, ref inputBank.skill1);
                HandleSkill(skillLocator.secondary, ref inputBank.skill2);
                HandleSkill(skillLocator.utility, ref inputBank.skill3);
                HandleSkill(skillLocator.special, ref inputBank.skill4);
            }
            if (hasCharacterBody)
            {
                Vector3 flat = moveVector; flat.y = 0f;
                characterBody.isSprinting = sprintInputReceived && flat.magnitude > 0.5f;
            }
            jumpInputReceived = false;
            sprintInputReceived = false;
        }
        private static void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (button.down && slot && (!slot.mustKeyPress || !button.hasPressBeenClaimed) && slot.ExecuteIfReady())
                button.hasPressBeenClaimed = true;
        }
    }

    public class SpawnTeleporterState : BaseState
    {
        public static float duration = 0.5f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.FalseSonBoss
{
    public class SkyJumpDeathState : GenericCharacterDeath
    {
        public static event Action falseSonDeathEvent;
        public override void OnEnter() { base.OnEnter(); falseSonDeathEvent?.Invoke(); }
    }
}

namespace EntityStates.Merc
{
    /// <summary>
    /// An empty state here, while the game's Evis carries out the attack itself.
    /// </summary>
    public class Evis : BaseState { }
}

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentLocator
        {
            public Transform transform;
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public Rigidbody rigidbody;
            public ModelLocator modelLocator;
            public InputBankTest inputBank;
            public HealthComponent healthComponent;
            public SkillLocator skillLocator;
            public TeamComponent teamComponent;
            public CommonComponentLocator(GameObject go)
            {
                transform = go.transform;
                characterBody = go.GetComponent<CharacterBody>(); characterMotor = go.GetComponent<CharacterMotor>();
                characterDirection = go.GetComponent<CharacterDirection>(); rigidbody = go.GetComponent<Rigidbody>();
                modelLocator = go.GetComponent<ModelLocator>(); inputBank = go.GetComponent<InputBankTest>();
                healthComponent = go.GetComponent<HealthComponent>(); skillLocator = go.GetComponent<SkillLocator>();
                teamComponent = go.GetComponent<TeamComponent>();
            }
        }

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public bool ShouldStateTransitionOnUpdate;
        public CommonComponentLocator commonComponents;
        public EntityState state { get; private set; }
        private EntityState nextState;

        private void Awake()
        {
            commonComponents = new CommonComponentLocator(gameObject);
            state = new Uninitialized { outer = this };
        }

        private void Start()
        {
            if (nextState != null) { SetState(nextState); return; }
            Type initial = initialStateType.stateType;
            if (state is Uninitialized && initial != null) SetState(EntityStateCatalog.InstantiateState(initial));
        }

        private void Update()
        {
            if (nextState != null && ShouldStateTransitionOnUpdate) SetState(nextState);
            state?.Update();
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void OnDestroy()
        {
            EntityState leaving = state;
            state = null;
            leaving?.OnExit();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
            state?.ModifyNextState(newNextState);
        }

        public void SetNextStateToMain()
        {
            EntityState main = EntityStateCatalog.InstantiateState(mainStateType.stateType);
            if (main != null) SetNextState(main);
        }

        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            // Every transition is logged through GameHost.Print, which the game's state machine
            // does not do.
            GameHost.Print($"state {gameObject.name} {customName} {newState.GetType().Name}");
            newState.OnEnter();
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        /// <summary>
        /// Only holds the list here, while the game's NetworkStateMachine also sends state changes
        /// of these machines over the network.
        /// </summary>
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public static class EntityStateCatalog
    {
        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType != null && stateType.IsSubclassOf(typeof(EntityState)) && !stateType.IsAbstract)
                return (EntityState)Activator.CreateInstance(stateType, true);
            Debug.LogWarning($"Bad stateType {(stateType == null ? "null" : stateType.FullName)}");
            return null;
        }
        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType) => InstantiateState(serializableStateType.stateType);
    }
}
