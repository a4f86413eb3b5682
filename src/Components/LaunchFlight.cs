using HakuMod.Modules;
using RoR2;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    public class LaunchFlight : MonoBehaviour
    {
        public const float airControl = 0.1f;
        private const float maxDuration = 6f;
        private const float minAirTime = 0.2f;

        private CharacterBody body;
        private CharacterMotor motor;
        private float normalAirControl;
        private float age;
        private bool airborne;

        // A launch: no fall damage and, unless control is kept, reduced
        // air control, until Haku lands again or the flight times out.
        public static void Begin(CharacterBody body, bool keepControl = false)
        {
            if (!body) return;
            LaunchFlight flight = body.GetComponent<LaunchFlight>();
            if (!flight) flight = body.gameObject.AddComponent<LaunchFlight>();
            flight.age = 0f;
            flight.airborne = false;
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // The motor is set in Awake, so on a newly added component this already sees it.
            if (flight.motor && !keepControl) flight.motor.airControl = airControl;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            if (motor) normalAirControl = motor.airControl;
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (motor && !motor.isGrounded) airborne = true;
            // Grounded again: back to normal. The minimum air time keeps
            // it from ending on the frame of the launch.
            if (airborne && motor && motor.isGrounded && age > minAirTime || age > maxDuration) Destroy(this);
        }

        private void OnDestroy()
        {
            if (body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            // Restores the air control read in Awake, so a launch starting while another is active
            // keeps the true normal value.
            if (motor) motor.airControl = normalAirControl;
        }
    }
}
