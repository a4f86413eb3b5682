// Stand-in for RoR2's CharacterMotor / CharacterDirection / TeleportHelper and the KinematicCharacterController motor:
// a capsule that walks toward moveDirection at the body's speed, falls with the game's gravity (-30), lands on the
// world layer (the ground plane and world colliders), stops at world walls, and takes fall damage.
using System;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Serializable]
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() => channeledAntiGravityGranterCount <= 0 && (antiGravityNeutralizerCount > 0 || environmentalAntiGravityGranterCount <= 0);
    }

    public class CharacterMotor : BaseCharacterController
    {
        public const float gravity = -30f;
        public CharacterBody body;
        public Vector3 velocity;
        public float airControl = 0.25f, mass = 100f;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public float lastGroundedTime;
        public bool isGrounded { get; private set; }
        public Vector3 moveDirection { get; set; }
        public CharacterGravityParameters gravityParameters { get; set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public float capsuleRadius => capsule ? capsule.radius : 0.5f;
        public float capsuleHeight => capsule ? capsule.height : 1.82f;
        private CapsuleCollider capsule;

        private void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
            capsule = GetComponent<CapsuleCollider>();
            KinematicCharacterMotor motor = GetComponent<KinematicCharacterMotor>();
            SetupCharacterMotor(motor ? motor : gameObject.AddComponent<KinematicCharacterMotor>());
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            if (isGrounded && force.y < 1f && !alwaysApply) force.y = 0f;
            velocity += force / mass;
            if (force.y > 0f) Motor.ForceUnground();
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            int world = LayerIndex.world.mask;
            Motor.unground -= dt;
            Vector3 wish = moveDirection * walkSpeed;
            float accel = (body ? body.acceleration : 80f) * (isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl);
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(wish.x, 0f, wish.z), accel * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (useGravity && !isGrounded) velocity.y += gravity * dt;

            Vector3 move = velocity * dt;
            Vector3 pos = transform.position;
            Vector3 side = new Vector3(move.x, 0f, move.z);
            if (side.sqrMagnitude > 1e-8f && Physics.SphereCast(pos, capsuleRadius * 0.9f, side.normalized, out RaycastHit wall, side.magnitude + 0.02f, world, QueryTriggerInteraction.Ignore)
                && wall.normal.y < 0.7f)
            {
                side = side.normalized * Mathf.Max(0f, wall.distance - 0.02f);
                Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                float into = Vector3.Dot(velocity, n);
                if (into < 0f) velocity -= n * into;
                disableAirControlUntilCollision = false;
            }
            pos += side;

            float half = capsuleHeight * 0.5f, feet = pos.y + move.y - half, snap = isGrounded ? 0.3f : 0.01f;
            bool wasGrounded = isGrounded, grounded = false;
            if (Motor.unground <= 0f && velocity.y <= 0.01f
                && Physics.Raycast(pos + Vector3.up * half, Vector3.down, out RaycastHit ground, capsuleHeight + Mathf.Max(0f, -move.y) + snap, world, QueryTriggerInteraction.Ignore)
                && ground.normal.y > 0.5f && ground.point.y >= feet - snap)
            {
                pos.y = ground.point.y + half;
                grounded = true;
            }
            else pos.y += move.y;
            transform.position = pos;
            isGrounded = grounded;
            if (!grounded) return;
            float impact = velocity.y;
            velocity.y = 0f;
            jumpCount = 0;
            lastGroundedTime = Time.fixedTime;
            disableAirControlUntilCollision = false;
            if (!wasGrounded) OnLanded(impact);
        }

        private void OnLanded(float impactSpeed)
        {
            if (!NetworkServer.active || !body || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            float excess = -impactSpeed - (body.jumpPower + 20f);
            HealthComponent health = body.healthComponent;
            if (excess <= 0f || !health) return;
            health.TakeDamage(new DamageInfo
            {
                damage = Mathf.Clamp01(excess / 60f) * health.fullCombinedHealth, position = body.footPosition, procCoefficient = 0f,
                damageType = DamageType.NonLethal | DamageType.FallDamage | DamageType.BypassArmor,
            });
        }
    }

    public class CharacterDirection : NetworkBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 720f, yaw;
        public Vector3 targetVector { get; private set; } = Vector3.forward;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude < 1e-6f) return; targetVector = value.normalized; yaw = Yaw(value); Apply(); }
        }

        private static float Yaw(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        private void Awake()
        {
            if (!targetTransform)
            {
                ModelLocator locator = GetComponent<ModelLocator>();
                targetTransform = locator ? locator.modelBaseTransform ? locator.modelBaseTransform : locator.modelTransform : null;
            }
            yaw = Yaw(transform.forward);
            targetVector = forward;
        }

        private void FixedUpdate()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f) targetVector = flat.normalized;
            yaw = Mathf.MoveTowardsAngle(yaw, Yaw(targetVector), turnSpeed * Time.fixedDeltaTime);
            Apply();
        }

        private void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }
    }

    public static class TeleportHelper
    {
        /// <summary>
        /// forceOutOfVehicle is ignored, so a body seated in a vehicle is moved without being taken
        /// out of it.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false)
        {
            if (body) TeleportGameObject(body.gameObject, targetFootPosition + (body.transform.position - body.footPosition));
        }

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            CharacterMotor motor = gameObject ? gameObject.GetComponent<CharacterMotor>() : null;
            if (motor && motor.Motor) motor.Motor.SetPosition(newPosition);
            else if (gameObject) gameObject.transform.position = newPosition;
        }
    }
}

namespace KinematicCharacterController
{
    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor { get; private set; }
        public void SetupCharacterMotor(KinematicCharacterMotor motor) { Motor = motor; motor.CharacterController = this; }
    }

    /// <summary>
    /// This stub holds only an unground timer and a position setter. The ground probing, collision
    /// and movement that the real KinematicCharacterMotor does itself are done by
    /// CharacterMotor.FixedUpdate here.
    /// </summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public BaseCharacterController CharacterController;
        internal float unground;
        /// <summary>
        /// bypassInterpolation is ignored, so the transform is always moved directly, with no
        /// interpolation state to reset.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void ForceUnground(float time = 0.1f) => unground = Mathf.Max(unground, time);
    }
}
