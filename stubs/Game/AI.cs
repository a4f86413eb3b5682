// Stand-in for RoR2.CharacterAI (BaseAI, AISkillDriver): a simple brain on the master that picks the nearest living
// enemy body, takes the first skill driver whose conditions hold, and drives the body's InputBankTest (aim, move,
// sprint, skill buttons); the body's skills then run as for a player. No node graph: movement is straight-line.
using System;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        /// <summary>
        /// Only some of RoR2's enum values exist here; the game's AISkillDriver also has, for
        /// example, MovementType.Stop and ButtonPressType.Abstain.
        /// </summary>
        public enum TargetType { CurrentEnemy }
        public enum AimType { AtMoveTarget }
        public enum MovementType { ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum ButtonPressType { Hold, TapContinuous }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public TargetType moveTargetType;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        /// <summary>
        /// This stub never reads selectionRequiresAimTarget when choosing a driver, so unlike in
        /// RoR2 it filters nothing.
        /// </summary>
        public bool selectionRequiresAimTarget;
        public int maxTimesSelected = -1;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public ButtonPressType buttonPressType;
        public float driverUpdateTimerOverride = -1f;
        public int timesSelected { get; set; }
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            private GameObject _gameObject;
            public GameObject gameObject
            {
                get => _gameObject;
                set
                {
                    _gameObject = value;
                    characterBody = value ? value.GetComponent<CharacterBody>() : null;
                    healthComponent = value ? value.GetComponent<HealthComponent>() : null;
                }
            }
            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public bool hasLoS;
            public Vector3 position => characterBody ? characterBody.corePosition : _gameObject ? _gameObject.transform.position : Vector3.zero;
            public bool alive => _gameObject && (!healthComponent || healthComponent.alive);
            public void Reset() { gameObject = null; hasLoS = false; }
        }

        public float aimVectorDampTime = 0.2f;
        public float aimVectorMaxSpeed = 6f;
        public float visionRange = 200f;
        public CharacterMaster master { get; private set; }
        public CharacterBody body { get; private set; }
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        public AISkillDriver dominantSkillDriver { get; private set; }
        public Target currentEnemy;
        private float driverUpdateTimer;
        private float targetRefreshTimer;
        private bool tapPressedLastStep;
        private float strafeSign = 1f;
        private float strafeTimer;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
            currentEnemy = new Target();
        }

        private bool HasLoS(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        private void UpdateTargets(Vector3 eyes)
        {
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            if (!currentEnemy.alive || targetRefreshTimer <= 0f)
            {
                targetRefreshTimer = 0.5f;
                TeamMask enemies = TeamMask.GetEnemyTeams(team);
                CharacterBody nearest = null;
                float best = visionRange * visionRange;
                foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
                {
                    if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) continue;
                    TeamComponent otherTeam = other.teamComponent;
                    if (!otherTeam || !enemies.HasTeam(otherTeam.teamIndex)) continue;
                    float d = (other.corePosition - eyes).sqrMagnitude;
                    if (d < best) { best = d; nearest = other; }
                }
                if (nearest) currentEnemy.gameObject = nearest.gameObject;
                else if (!currentEnemy.alive) currentEnemy.Reset();
            }
            if (currentEnemy.alive) currentEnemy.hasLoS = HasLoS(eyes, currentEnemy.position);
        }

        private AISkillDriver EvaluateSkillDrivers(Vector3 eyes)
        {
            SkillLocator locator = body.GetComponent<SkillLocator>();
            foreach (AISkillDriver driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                if (driver.maxTimesSelected >= 0 && driver.timesSelected >= driver.maxTimesSelected) continue;
                GenericSkill skill = driver.skillSlot != SkillSlot.None && locator ? locator.GetSkill(driver.skillSlot) : null;
                if (driver.skillSlot != SkillSlot.None && !skill) continue;
                if (driver.requireSkillReady && (!skill || !skill.IsReady())) continue;
                if (driver.selectionRequiresOnGround && !(body.characterMotor && body.characterMotor.isGrounded)) continue;
                if (!currentEnemy.alive) continue;
                float distance = Vector3.Distance(eyes, currentEnemy.position);
                if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                if (driver.selectionRequiresTargetLoS && !HasLoS(eyes, currentEnemy.position)) continue;
                return driver;
            }
            return null;
        }

        private void FixedUpdate()
        {
            body = master ? master.GetBody() : null;
            InputBankTest bank = body ? body.GetComponent<InputBankTest>() : null;
            if (!bank) return;
            float dt = Time.fixedDeltaTime;
            Vector3 eyes = bank.aimOrigin;
            targetRefreshTimer -= dt;
            UpdateTargets(eyes);

            driverUpdateTimer -= dt;
            if (driverUpdateTimer <= 0f || (dominantSkillDriver && !currentEnemy.alive))
            {
                driverUpdateTimer = 0.2f;
                AISkillDriver chosen = EvaluateSkillDrivers(eyes);
                if (chosen && chosen != dominantSkillDriver) chosen.timesSelected++;
                if (chosen && chosen.driverUpdateTimerOverride >= 0f) driverUpdateTimer = chosen.driverUpdateTimerOverride;
                dominantSkillDriver = chosen;
            }

            AISkillDriver driver = dominantSkillDriver;
            bool hasTarget = driver && currentEnemy.alive;
            Vector3 toTarget = hasTarget ? currentEnemy.position - eyes : Vector3.zero;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);

            Vector3 move = Vector3.zero;
            if (driver && hasTarget && flat.sqrMagnitude > 0.0001f)
            {
                Vector3 dir = flat.normalized;
                strafeTimer -= dt;
                if (strafeTimer <= 0f) { strafeTimer = 2f; strafeSign = -strafeSign; }
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: move = flat.magnitude > 1f ? dir : Vector3.zero; break;
                    case AISkillDriver.MovementType.StrafeMovetarget: move = Vector3.Cross(Vector3.up, dir) * strafeSign; break;
                    case AISkillDriver.MovementType.FleeMoveTarget: move = -dir; break;
                }
                move *= driver.moveInputScale;
            }

            Vector3 desiredAim = bank.aimDirection;
            if (hasTarget) desiredAim = toTarget;
            if (desiredAim.sqrMagnitude < 0.0001f) desiredAim = bank.aimDirection;
            desiredAim.Normalize();
            float t = Mathf.Clamp01(dt / Mathf.Max(aimVectorDampTime, dt));
            Vector3 aim = Vector3.Slerp(bank.aimDirection, desiredAim, t);
            bank.aimDirection = aim;
            bool aimConfirmed = Vector3.Dot(aim.normalized, desiredAim) >= 0.95f;

            bool press = false;
            if (driver && driver.skillSlot != SkillSlot.None)
            {
                bool los = !hasTarget || currentEnemy.hasLoS || HasLoS(eyes, currentEnemy.position);
                press = (!driver.activationRequiresTargetLoS || los) && (!driver.activationRequiresAimTargetLoS || los)
                        && (!driver.activationRequiresAimConfirmation || aimConfirmed);
                if (press && driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous) press = !tapPressedLastStep;
            }
            tapPressedLastStep = press;

            bank.moveVector = move;
            bank.skill1.PushState(press && driver.skillSlot == SkillSlot.Primary);
            bank.skill2.PushState(press && driver.skillSlot == SkillSlot.Secondary);
            bank.skill3.PushState(press && driver.skillSlot == SkillSlot.Utility);
            bank.skill4.PushState(press && driver.skillSlot == SkillSlot.Special);
            // Sprint, jump and interact are always released here, while RoR2's BaseAI can sprint
            // (through AISkillDriver.shouldSprint, a field this stub lacks) and jump while
            // navigating.
            bank.sprint.PushState(false);
            bank.jump.PushState(false);
            bank.interact.PushState(false);
        }
    }
}
