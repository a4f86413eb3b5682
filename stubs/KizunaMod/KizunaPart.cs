// Stand-in for KizunaMod, the bond library (another mod): a small working replacement written from its callers.
using EntityStates;
using RoR2;
using UnityEngine;

namespace KizunaMod
{
    // One body's half of a combo, run as the state of its "Body" machine. KizunaCombos.Run fills the
    // fields before the state enters; it ends itself half a second after the combo's last mark.
    public abstract class KizunaPart : BaseState
    {
        public KizunaCombo combo;
        public Vector3 target;
        public Vector3 forward = Vector3.forward;
        public CharacterBody partner;

        // fixedAge at the end of the previous fixed step, for the edge of Passed.
        private float previousAge = -1f, seenAge = -1f;

        public override void FixedUpdate()
        {
            previousAge = seenAge;
            base.FixedUpdate();
            seenAge = fixedAge;
            if (isAuthority && (combo == null || fixedAge >= combo.duration)) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;

        // Moves this body's feet onto the ground at `feet` (authority) and gives where they are.
        protected Vector3 Appear(Vector3 feet)
        {
            Vector3 at = Kizuna.Ground(feet, 3f, 12f);
            if (!characterBody) return at;
            if (isAuthority) TeleportHelper.TeleportBody(characterBody, at);
            return characterBody.footPosition;
        }

        protected void Hold()
        {
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            else if (characterBody && characterBody.rigidbody) characterBody.rigidbody.velocity = Vector3.zero;
        }

        protected void Face(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return;
            if (characterDirection) characterDirection.forward = direction.normalized;
            else transform.rotation = Quaternion.LookRotation(direction.normalized);
        }

        // A point in the combo's frame: `side` to the right of the target, `ahead` along forward, `up` above.
        protected Vector3 Frame(float side, float ahead, float up) => KizunaCombos.Frame(target, forward, side, ahead, up);

        // True only on the fixed step in which fixedAge first reaches the mark (unknown marks: never).
        // The tolerance absorbs the drift of summed 0.02 s steps, so a mark at 1 s fires on step 50.
        protected bool Passed(string mark)
        {
            float at = (combo != null ? combo.Mark(mark) : float.NaN) - 0.0001f;
            return previousAge < at && fixedAge >= at;
        }

        // Seconds since the mark (with Passed's tolerance); negative before it, NaN (every comparison false) if unknown.
        protected float Since(string mark) => fixedAge + 0.0001f - (combo != null ? combo.Mark(mark) : float.NaN);

        // The combo's finishing blast at the target, from this body; callers adjust and Fire it.
        protected BlastAttack FinalBlast(DamageTypeCombo type) => new BlastAttack
        {
            attacker = gameObject,
            inflictor = gameObject,
            teamIndex = GetTeam(),
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            position = target,
            radius = combo != null ? combo["finalRadius"] : 8f,
            baseDamage = damageStat * (combo != null ? combo["finalDamage"] : 1f),
            baseForce = 0f,
            bonusForce = Vector3.zero,
            crit = RollCrit(),
            damageType = type,
            procCoefficient = 1f,
            falloffModel = BlastAttack.FalloffModel.None,
        };
    }
}
