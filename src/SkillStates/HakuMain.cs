using EntityStates;
using RoR2;
using UnityEngine;
using HakuMod.Survivors.Haku.Components;

namespace HakuMod.Survivors.Haku.SkillStates
{
    public class HakuMain : GenericCharacterMain
    {
        // Probe heights above the feet: chest height finds the wall to cling to, shin height the
        // wall still under us as we top it.
        private const float chestHeight = 1.2f;
        private const float shinHeight = 0.35f;

        // Surfaces whose normal leans up or down more than this are floors or ceilings, not walls.
        private const float maxWallNormalUp = 0.6f;

        // How fast the wall velocity approaches its target.
        private const float wallAcceleration = 90f;

        // How fast our into-wall direction follows the wall's surface.
        private const float wallTurnRate = 12f;

        // How fast we drift into the wall we face while the grab is held.
        internal const float stickSpeed = 1f;

        // Under this much speed we're at rest on the wall.
        private const float stillSpeed = 0.5f;

        private const float ledgeForwardCoefficient = 0.5f;

        // How fast, in degrees a second, the wall run's heading turns toward its target.
        private const float headingTurnRateDegrees = 720f;

        // How much of the aim must lie along the wall before it turns the heading at rest.
        private const float wallHeadingDeadzone = 0.35f;

        // How fast a remote copy may be falling and still catch a wall it was not on.
        private const float remoteStickSpeed = 2f;

        // Extra falling speed a remote copy already on a wall may carry before it lets go.
        private const float remoteFallMargin = 1.5f;

        private const string wallLayer = "Wall, Override";
        private const string wallRunState = "WallRun";
        private const string wallHangState = "WallHang";
        private const string wallRunRate = "WallRun.playbackRate";
        private const string wallHeadingParameter = "WallHeading";
        private const string releaseState = "BufferEmpty";

        /// <summary>
        /// Cosine of 60 degrees, 0.5, compared against a dot product of normalised flat vectors.
        /// </summary>
        private static readonly float attackSprintMinDot = Mathf.Cos(60f * Mathf.Deg2Rad);

        private bool climbing;
        private bool gravityOff;
        private Vector3 intoWall;
        private Vector3 wallVelocity;

        /// <summary>
        /// -1 marks that no turn speed is stored; zero or more is the value to restore.
        /// </summary>
        private float normalTurnSpeed = -1f;

        // The wall run's heading, eased toward where we move or aim along the wall.
        private float heading;
        private float targetHeading;
        private bool snapHeading;
        private string wallAnimation;
        /// <summary>
        /// Zero means not yet looked up, -1 missing, 1 present; the lookup runs once.
        /// </summary>
        private int headingParameterFound;

        // The wall we released, parked for the state we hand off to — see WallDirection.
        private Vector3 resumeWall;

        public override void OnEnter()
        {
            base.OnEnter();

            // A wall parked by the state we came from is taken over here and cleared; only the
            // authority keeps it, as only it probes from it.
            HakuCast wall = GetComponent<HakuCast>();
            if (wall)
            {
                // Remote copies still clear the parked wall so it cannot leak into a later state.
                if (isAuthority) resumeWall = wall.wallInto;
                wall.wallInto = Vector3.zero;
            }
        }

        public override void GatherInputs()
        {
            base.GatherInputs();

            // While attacking, sprint is withheld until the move input lies within 60 degrees of
            // the aim.
            if (!sprintInputReceived || !hasInputBank || !characterBody || !Attacking()) return;

            Vector3 aim = inputBank.aimDirection;
            aim.y = 0f;
            Vector3 direction = inputBank.moveVector;
            direction.y = 0f;
            // A zero move vector normalises to zero, giving dot 0, which is under 0.5, so sprint
            // is withheld.
            if (Vector3.Dot(aim.normalized, direction.normalized) < attackSprintMinDot)
                sprintInputReceived = false;
        }

        // True while the body aims or the primary or secondary is held.
        private bool Attacking()
        {
            return characterBody.shouldAim || inputBank.skill1.down || inputBank.skill2.down;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority) UpdateClimbing();
            else UpdateRemoteClimbing(false);

            if (climbing) FaceWall();
            UpdateWallAnimation();
        }

        public override void Update()
        {
            base.Update();
            if (climbing) FaceWall();
            TurnOnWall();
        }

        public override void OnExit()
        {
            // Leaving mid-climb parks the wall for the next state.
            if (climbing && isAuthority) HakuCast.Get(gameObject).wallInto = intoWall;

            StopClimbing();
            UpdateWallAnimation();
            base.OnExit();
        }

        // In the air against a wall, jump clings instead of jumping.
        public override void ProcessJump()
        {
            // Uses the same wall probe as climbing, so a jump that would cling is never spent as a
            // jump.
            if (hasCharacterMotor && jumpInputReceived && !characterMotor.isGrounded
                && FindWall(chestHeight, WallDirection(), out _))
            {
                jumpInputReceived = false;
                return;
            }

            base.ProcessJump();
        }

        // Holding jump in the air against a wall, we cling to it and climb with the stick; gravity
        // is cut while it holds.
        private void UpdateClimbing()
        {
            if (!hasCharacterMotor || !hasInputBank)
            {
                StopClimbing();
                return;
            }

            bool wantsClimb = inputBank.jump.down && !characterMotor.isGrounded;
            RaycastHit wall = default;

            // FindWall's hit is only valid when climb is true.
            bool climb = wantsClimb && FindWall(chestHeight, WallDirection(), out wall);

            // The parked wall only serves the first probe after a hand-off.
            resumeWall = Vector3.zero;

            if (climb)
            {
                Climb(wall);
                return;
            }

            if (climbing)
            {
                // Direction and rising are read before StopClimbing zeroes wallVelocity.
                bool rising = wallVelocity.y > 0.5f;
                Vector3 direction = intoWall;
                StopClimbing();

                // Sailing off the top of a wall finishes the climb instead of leaving it.
                if (wantsClimb && rising && FindWall(shinHeight, direction, out wall))
                {
                    // Lifts at least 9 units a second over the lip, with half move speed carrying
                    // us onto the top.
                    float rise = Mathf.Max(9f, ClimbSpeed());
                    characterMotor.velocity = Vector3.up * rise + direction * characterBody.moveSpeed * ledgeForwardCoefficient;
                }
            }
        }

        private void Climb(RaycastHit wall)
        {
            Vector3 direction = WallInto(wall);

            if (!climbing)
            {
                climbing = true;
                intoWall = direction;
                wallVelocity = Vector3.zero;
                targetHeading = 0f;
                snapHeading = true;
            }
            else
            {
                // Eases the facing toward the new normal frame-rate independently; at rate 12,
                // about 18% of the gap closes per 60 Hz step.
                intoWall = Vector3.Slerp(intoWall, direction, 1f - Mathf.Exp(-wallTurnRate * Time.fixedDeltaTime)).normalized;
            }

            SetGravity(false);

            // The stick drives the climb: pushing into the wall climbs up, along it runs sideways;
            // released, the run eases to a stop.
            Vector3 input = moveVector;
            input.y = 0f;
            if (input.sqrMagnitude > 0.01f) input.Normalize();
            // Into-wall input becomes upward speed, while the rest that lies along the wall stays
            // sideways.
            float into = Vector3.Dot(input, intoWall);
            Vector3 along = input - intoWall * into;

            Vector3 target = (Vector3.up * into + along) * ClimbSpeed();
            // At 90 per second, reaching a climb speed of 15 takes about a sixth of a second.
            wallVelocity = Vector3.MoveTowards(wallVelocity, target, wallAcceleration * Time.fixedDeltaTime);

            // A slight push into the wall keeps the grab.
            characterMotor.velocity = wallVelocity + intoWall * stickSpeed;
            characterMotor.moveDirection = Vector3.zero;
        }

        // Sprint speed and a quarter, whether or not we are sprinting.
        private float ClimbSpeed()
        {
            if (!characterBody) return moveSpeedStat * 1.25f;

            float speed = characterBody.moveSpeed;
            // Sprint multiplier is applied only when not sprinting, so both cases give the same
            // sprint speed.
            if (!characterBody.isSprinting) speed *= characterBody.sprintingSpeedMultiplier;
            return speed * 1.25f;
        }

        private void StopClimbing()
        {
            // Checks both flags so a state that left gravity off is still restored.
            if (!climbing && !gravityOff) return;

            climbing = false;
            wallVelocity = Vector3.zero;
            SetGravity(true);
            ReleaseFacing();
        }

        private static Vector3 WallInto(RaycastHit wall)
        {
            Vector3 direction = wall.normal;
            direction.y = 0f;
            // Normal flattened and negated gives the horizontal heading into the wall.
            return -direction.normalized;
        }

        private void SetGravity(bool on)
        {
            // Only changes are applied, so the anti-gravity count rises and falls exactly once per
            // climb.
            if (!hasCharacterMotor || gravityOff == !on) return;

            gravityOff = !on;
            CharacterGravityParameters antigravity = characterMotor.gravityParameters;
            antigravity.channeledAntiGravityGranterCount += on ? -1 : 1;
            characterMotor.gravityParameters = antigravity;
        }

        // Faces into the wall and holds turning off while we cling.
        private void FaceWall()
        {
            if (!hasCharacterDirection) return;

            // The current turn speed is stored only the first time, so repeat calls do not
            // overwrite it with zero.
            if (normalTurnSpeed < 0f)
            {
                normalTurnSpeed = characterDirection.turnSpeed;
                characterDirection.turnSpeed = 0f;
            }

            characterDirection.moveVector = intoWall;
            characterDirection.forward = intoWall;
        }

        private void ReleaseFacing()
        {
            if (normalTurnSpeed >= 0f && hasCharacterDirection)
                characterDirection.turnSpeed = normalTurnSpeed;
            normalTurnSpeed = -1f;
        }

        // The direction to probe for a wall: the one we cling to, else one parked by the previous
        // state, else where we move, else where we aim.
        private Vector3 WallDirection()
        {
            if (climbing) return intoWall;

            // Only within 0.1 of unit length does a parked wall count; UpdateClimbing clears it
            // after one probe.
            if (resumeWall.sqrMagnitude > 0.01f) return resumeWall;

            Vector3 direction = moveVector;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f && hasInputBank)
            {
                direction = inputBank.aimDirection;
                direction.y = 0f;
            }

            return direction;
        }

        // A remote copy finds its own wall from where it is and how it moves.
        private void UpdateRemoteClimbing(bool winged)
        {
            bool wasClimbing = climbing;
            // Rebuilt every physics step from position and velocity, since a remote copy cannot
            // see the jump input.
            climbing = false;

            // A clinging remote copy may fall at climb speed plus 1.5 before letting go; a new
            // catch needs a fall under 2.
            float margin = wasClimbing ? ClimbSpeed() + remoteFallMargin : remoteStickSpeed;

            // A winged body never clings.
            if (!winged && hasCharacterMotor && !characterMotor.isGrounded
                && estimatedVelocity.y >= -margin)
            {
                Vector3 direction = wasClimbing ? intoWall
                    : hasCharacterDirection ? characterDirection.forward : transform.forward;

                if (FindWall(chestHeight, direction, out RaycastHit wall))
                {
                    climbing = true;
                    Vector3 into = WallInto(wall);
                    intoWall = wasClimbing
                        ? Vector3.Slerp(intoWall, into, 1f - Mathf.Exp(-wallTurnRate * Time.fixedDeltaTime)).normalized : into;
                    // Velocity is kept only in the wall's plane so animation does not read the
                    // stick push as motion.
                    wallVelocity = estimatedVelocity - intoWall * Vector3.Dot(estimatedVelocity, intoWall);

                    if (!wasClimbing)
                    {
                        targetHeading = 0f;
                        snapHeading = true;
                    }
                }
            }

            if (!climbing)
            {
                wallVelocity = Vector3.zero;
                if (wasClimbing) ReleaseFacing();
            }
        }

        private bool FindWall(float height, Vector3 direction, out RaycastHit hit)
        {
            direction.y = 0f;
            // A flat or vertical probe direction finds no wall.
            if (direction.sqrMagnitude < 0.01f || !hasCharacterMotor)
            {
                hit = default;
                return false;
            }

            Vector3 origin = characterBody.footPosition + Vector3.up * height;
            // Reaches 0.6 past the capsule's edge.
            float length = characterMotor.capsuleRadius + 0.6f;

            return Physics.Raycast(origin, direction.normalized, out hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) < maxWallNormalUp;
        }

        // The wall run's heading follows where we move along the wall, or at rest where we aim
        // along it; otherwise the last heading holds.
        private void UpdateHeading(bool moving)
        {
            Vector3 direction = Vector3.zero;

            if (moving)
            {
                // Moving, the heading follows our velocity on the wall.
                direction = wallVelocity;
            }
            else if (characterBody && characterBody.shouldAim && hasInputBank)
            {
                // At rest, an aim held far enough along the wall turns the heading toward it.
                Vector3 aim = inputBank.aimDirection;
                Vector3 along = aim - intoWall * Vector3.Dot(aim, intoWall);
                if (along.magnitude >= wallHeadingDeadzone)
                    direction = along;
            }

            if (direction.sqrMagnitude >= 0.0001f)
            {
                Vector3 rightAxis = Vector3.Cross(Vector3.up, intoWall);
                // Zero points straight up the wall; the sign comes from the rightward part, and
                // 180 is straight down.
                targetHeading = Mathf.Atan2(-Vector3.Dot(direction, rightAxis), direction.y) * Mathf.Rad2Deg;
            }

            if (snapHeading)
            {
                heading = targetHeading;
                snapHeading = false;
            }
        }

        // Turns the run's heading toward its target and feeds it to the animator.
        private void TurnOnWall()
        {
            if (!climbing) return;

            // Wrapped to -180..180 so the animator parameter never winds past a full turn.
            heading = Mathf.DeltaAngle(0f, Mathf.MoveTowardsAngle(heading, targetHeading, headingTurnRateDegrees * Time.deltaTime));

            Animator animator = modelAnimator;
            if (HasHeadingParameter(animator)) animator.SetFloat(wallHeadingParameter, heading);
        }

        private void UpdateWallAnimation()
        {
            Animator animator = modelAnimator;
            bool moving = wallVelocity.magnitude > stillSpeed;

            string desired = null;
            if (climbing)
            {
                UpdateHeading(moving);

                string state = moving ? wallRunState : wallHangState;
                // A state missing from the animator leaves the layer unset instead of playing an
                // empty clip.
                if (HasState(animator, state)) desired = state;
            }

            if (desired != wallAnimation)
            {
                // The layer is released only if it held a state.
                if (desired != null || wallAnimation != null)
                    PlayCrossfade(wallLayer, desired ?? releaseState, 0.15f);
                wallAnimation = desired;
            }

            if (desired != null && moving && animator)
            {
                float speed = Mathf.Max(1f, ClimbSpeed());
                // Playback scales with speed relative to climb speed, clamped to 0.3–1.5; the
                // divisor is at least 1, so it cannot be zero.
                animator.SetFloat(wallRunRate, Mathf.Clamp(wallVelocity.magnitude / speed, 0.3f, 1.5f));
            }
        }

        private static bool HasState(Animator animator, string state)
        {
            if (!animator) return false;

            int layer = animator.GetLayerIndex(wallLayer);
            return layer >= 0 && animator.HasState(layer, Animator.StringToHash(state));
        }

        private bool HasHeadingParameter(Animator animator)
        {
            if (!animator) return false;

            if (headingParameterFound == 0)
            {
                headingParameterFound = -1;
                foreach (var parameter in animator.parameters)
                    if (parameter.name == wallHeadingParameter) headingParameterFound = 1;
            }
            return headingParameterFound > 0;
        }
    }
}
