using System.Collections.Generic;
using UnityEngine;

namespace HakuMod.Survivors.Haku
{
    /// <summary>
    ///     Names and helper functions for Haku's body animator.
    /// </summary>
    public static class HakuAnimator
    {
        // Animator layers and parameters
        public const string FullBody = "FullBody, Override";
        /// <summary>float</summary>
        public const string Rate = "Roll.playbackRate";
        public const string Gesture = "Gesture, Override";
        /// <summary>float</summary>
        public const string GestureRate = "ThrowBomb.playbackRate";
        public const string FaceLayer = "Face, Override";

        // Throw animation states
        public const string ThrowCycle = "ThrowCycle";
        /// <summary>
        /// ThrowCycle loops through 4 throws. The throw at index i starts at i % 4 quarters into
        /// the loop.
        /// </summary>
        public const int throwSegments = 4;
        public const string SwallowThrow = "SwallowThrow";
        public const string SwallowAirThrow = "SwallowAirThrow";
        public const float swallowThrowFrames = 21;
        public const float swallowReleaseFrame = 7;
        /// <summary>
        /// 21 - 7 = 14 frames from the release of one throw to the end of the clip.
        /// </summary>
        public const float throwSegmentFrames = swallowThrowFrames - swallowReleaseFrame;

        // Throwing FullBody states
        public const string ThrowBody = "ThrowBody";
        public const string ThrowAir = "ThrowAir";
        public const int bodySegments = 2;

        // Passive aura animator states
        public const string IsMoving = "isMoving";
        public const string IsGrounded = "isGrounded";

        /// <summary>
        ///     The length of this clip in seconds, or 1 second if we don't know its length.
        ///     This becomes buggy if a clip's length is changed without updating our value.
        /// </summary>
        public static float ClipLength(string clip)
        {
            if (!clipLengths.TryGetValue(clip, out float length)) return 1;
            return length;
        }

        /// <summary>
        ///     Starts Haku's throwing animation for the index-th projectile.
        ///     ThrowCycle always plays on the Gesture layer.
        ///     The FullBody layer also throws, unless the caster is grounded and moving.
        ///     This method may need to start the animation part way through.
        /// </summary>
        public static void PlayThrow(Animator animator, int index, float duration, bool grounded)
        {
            if (!animator) return;

            // Haku's SwallowThrow clip is 21 frames <=> 42 / 90 seconds.
            int gesture = animator.GetLayerIndex(Gesture);
            if (gesture < 0) return;
            // Scales the clip so a 21-frame throw (21/45 s) lasts `duration`. For example,
            // duration 0.5 gives rate 21/45/0.5 ≈ 0.93.
            animator.SetFloat(GestureRate, swallowThrowFrames / 45 / duration);
            PlayLoop(animator, gesture, ThrowCycle, index, throwSegments, duration);

            int full = animator.GetLayerIndex(FullBody);
            // Grounded and moving gives null, so only the Gesture layer throws and the legs keep
            // their run animation. Airborne always uses ThrowAir.
            string clip = grounded ? animator.GetBool(IsMoving) ? null : ThrowBody : ThrowAir;
            if (full < 0 || clip == null) return;
            animator.SetFloat(Rate, swallowThrowFrames / 45 / duration);
            PlayLoop(animator, full, clip, index, bodySegments, duration);
        }

        private static void PlayLoop(Animator animator, int layer, string state, int index, int segments, float duration)
        {
            // Fraction of the loop where this throw begins. For example, index 5 with 4 segments
            // gives 1/4 = 0.25.
            float time = (float) (index % segments) / segments;
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layer);
            bool wasPlaying = info.IsName(state) && !animator.IsInTransition(layer);
            // If the state is already within 4% of the target phase (wrap-around included), it
            // keeps playing instead of restarting. This avoids a visible snap on each throw.
            if (wasPlaying && Mathf.Abs(Mathf.DeltaAngle(
                    info.normalizedTime % 1 * 360,
                    time * 360)
                ) / 360 < 0.04f)
                return;
            // The offset is in the state's own seconds, which the playback rate does not scale:
            // (index % segments) throws of 21/45 s each. A shorter blend is used when the state
            // was already playing.
            animator.CrossFadeInFixedTime(state, wasPlaying ? 0.06f : 0.1f, layer, time * segments * (swallowThrowFrames / 45));
        }

        /// <summary>
        ///     Returns the FullBody throwing state if it is currently playing
        ///     outside of a transition, otherwise null.
        /// </summary>
        public static string BodyThrowing(Animator animator, int full)
        {
            // During a transition the current state info refers to the outgoing state, so null is
            // returned rather than a guess.
            if (full < 0 || animator.IsInTransition(full)) return null;
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(full);
            if (info.IsName(ThrowBody)) return ThrowBody;
            return info.IsName(ThrowAir) ? ThrowAir : null;
        }

        public static bool Throwing(Animator animator, out int layer)
        {
            layer = animator ? animator.GetLayerIndex(Gesture) : -1;
            return layer >= 0 && animator.GetCurrentAnimatorStateInfo(layer).IsName(ThrowCycle) &&
                   !animator.IsInTransition(layer);
        }

        /// <summary>
        ///     How long in seconds before the owner will START PLAYING FX and firing the projectile?
        /// </summary>
        public static float ReleaseTime(string clip)
        {
            // Clips without an entry release 30% of the way through. For example, "Kick" gives 0.6
            // * 0.3 = 0.18 s, and a clip with no length entry gives 0.3 s.
            if (!releaseTimes.TryGetValue(clip, out float time)) return ClipLength(clip) * 0.3f;
            return time;
        }

        private static readonly Dictionary<string, float> releaseTimes = new()
        {
            // Misc
            {"Throw", 0.13333334f},
            {"AirThrow", 0.13333334f},
            {"ThrowTwo", 0.13333334f},
            {"ThrowFlickR", 0.16666667f},
            {"ThrowFlickL", 0.16666667f},
            {"ThrowDart", 0.16666667f},
            {"ThrowFling", 0.16666667f}
        };

        /// <summary>
        ///     This may be out of date with the actual file length; update this if you change any animations.
        /// </summary>
        private static readonly Dictionary<string, float> clipLengths = new()
        {
            // Basic attack states
            {"Palm", 0.53333336f},
            {"Sweep", 0.8f},
            {"Kick", 0.6f},
            {"Finisher", 0.8666667f},

            // Kick-launch states
            {"AirBlow1", 0.7f},
            {"AirBlow2", 0.6666667f},
            {"AirBlow3", 0.73333335f},

            // Airborne states
            {"DiveStart", 0.26666668f},
            {"DiveFall", 1.3333334f},
            {"DiveLand", 0.73333335f},

            // Throw states
            {"Throw", 0.46666667f},
            {"AirThrow", 0.46666667f},
            {"ThrowTwo", 0.43333334f},
            {"ThrowFlickR", 0.46666667f},
            {"ThrowFlickL", 0.46666667f},
            {"ThrowDart", 0.46666667f},
            {"ThrowFling", 0.46666667f},

            // Mirror transformation states
            {"Seal", 1.2f},
            {"Place", 0.6666667f},
            {"SealStart", 0.36666667f},
            {"Raise", 1.5f},
            {"FlipOut", 1.1333333f},
            {"FlipBack", 1.1333333f},
            {"MaskOff", 2f},

            // Reaction states
            {"Arrive", 0.6333333f}
        };
    }
}
