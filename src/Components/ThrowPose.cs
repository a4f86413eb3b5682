using RoR2;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    // Keeps the chest and head steady while a throw plays on the gesture layer,
    // and turns them toward the aim. It writes in LateUpdate, after the Animator
    // has finished the pose, and only while a throw clip is weighted in and the
    // full-body and wall layers are idle.
    public class ThrowPose : MonoBehaviour
    {
        // how much of the swing the pose keeps as the body moves under it, and
        // how far it drifts with the lean rather than obeying it
        const float keepTurn = 0.15f;
        /// <summary>
        /// These two blend shares are used against identity: 0.15 of the turn is kept, and 0.4 of
        /// the lean is kept.
        /// </summary>
        const float keepLean = 0.4f;

        // how far the chest and head turn toward the aim, as a share of the
        // aim's angle, and the limits of the aim they follow
        const float chestYaw = 0.8f;
        const float chestPitch = 0.45f;
        const float headYaw = 0.2f;
        const float headPitch = 0.45f;
        const float maxYaw = 60f;
        const float maxPitch = 55f;

        Animator animator;
        int gesture = -1, fullBody = -1, wall = -1;
        CharacterBody body; // the aim source

        struct Bone
        {
            public Transform transform;
            public Quaternion written; // the last rotation this left there
            public Quaternion rest; // what it held before that
            public bool has;
        }
        Bone chest, head;
        Quaternion spineAtRest = Quaternion.identity;

        // the one on a model, if any
        public static ThrowPose Of(Transform model)
        {
            return model ? model.GetComponent<ThrowPose>() : null;
        }

        // finds the bones by the ends of their names
        void Awake()
        {
            animator = GetComponent<Animator>();
            chest = Find(" spine1");
            head = Find(" head");

            // The bone's own transform is read here. If no bone ends in " spine", it is null and
            // the spine rest stays at identity.
            Transform spine = Find(" spine").transform;
            if (spine) spineAtRest = Quaternion.Inverse(transform.rotation) * spine.rotation;
        }

        void Start()
        {
            // The body is read in Start rather than Awake because CharacterModel may not have its
            // body yet during Awake.
            body = GetComponent<CharacterModel>() ? GetComponent<CharacterModel>().body : null;
            if (animator)
            {
                gesture = animator.GetLayerIndex("Gesture, Override");
                fullBody = animator.GetLayerIndex("FullBody, Override");
                wall = animator.GetLayerIndex("Wall, Override");
            }
        }

        Bone Find(string ending)
        {
            // The first match wins. Including inactive children means bones that are disabled are
            // still found.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
                if (child.name.EndsWith(ending)) return new Bone { transform = child };
            return new Bone();
        }

        public void Throw(float duration)
        {
            age = 0f;
            interval = duration;
        }
        /// <summary>
        /// Starting at 99 means "no throw", so nothing is crossfaded until Throw is called.
        /// </summary>
        float age = 99f;
        float interval = 0.45f;

        // Runs after the Animator has written the pose, so the bones are put
        // right after it
        void LateUpdate()
        {
            if (!animator || !animator.isActiveAndEnabled) return;
            // The step is capped at 0.05 s, so a single long frame cannot end a throw early.
            age += Mathf.Min(Time.deltaTime, 0.05f);

            // once the throw is over the gesture layer fades back to empty
            bool spent = age > interval * 1.15f + 0.06f;
            int layer;
            if (spent && HakuAnimator.Throwing(animator, out layer))
                animator.CrossFadeInFixedTime("BufferEmpty", 0.22f, layer);

            // a full-body throw also ends when its footing no longer fits: an
            // air throw on landing, a ground throw once she leaves the ground or
            // starts moving
            string bodyState = HakuAnimator.BodyThrowing(animator, fullBody);
            if (bodyState != null)
            {
                bool grounded = animator.GetBool("isGrounded");
                // This is true while the footing still fits: airborne for
                // ThrowAir, or grounded and standing still for a ground throw.
                bool footingFits = bodyState == "ThrowAir" ? !grounded : grounded && !animator.GetBool("isMoving");
                if (spent || !footingFits)
                    animator.CrossFadeInFixedTime("BufferEmpty", spent ? 0.22f : 0.15f, fullBody);
            }
            // The bones must be put back every frame, before any early return. Otherwise last
            // frame's offset would pile up on top of poses the Animator did not rewrite.
            Restore(ref chest);
            Restore(ref head);
            if (!chest.transform || !head.transform) return;

            float weight = ThrowWeight();
            if (weight <= 0f || Busy(fullBody) || Busy(wall)) return;

            Vector3 up = transform.up, right = transform.right;
            Quaternion rotation = chest.transform.rotation;
            // This is the chest pose that would be expected with no animation, built from the
            // model rotation and the spine's rest offset.
            Quaternion rest = transform.rotation * spineAtRest * chest.transform.localRotation;

            // what the animation did to the chest, split into the lean about the
            // right axis and the rest of the turn
            Quaternion turn = rotation * Quaternion.Inverse(rest), lean = Twist(turn, right);
            Quaternion swing = turn * Quaternion.Inverse(lean);
            Quaternion torso = Quaternion.Slerp(Quaternion.identity, swing, keepTurn)
                * Quaternion.Slerp(Quaternion.identity, lean, keepLean);

            // Only `weight` of the correction is applied, so the keep fades in and out with the
            // throw clip's blend.
            Apply(ref chest, Quaternion.Slerp(Quaternion.identity, torso * rest * Quaternion.Inverse(rotation), weight));

            // the glance, after the keep so it survives it
            if (body && body.inputBank)
            {
                Vector3 sight = body.inputBank.aimDirection;
                Vector3 flatSight = Vector3.ProjectOnPlane(sight, up);
                if (flatSight.sqrMagnitude > 0.0001f)
                {
                    // The aim is split into yaw around the model's up axis and pitch around the
                    // horizontal side axis, each clamped before it is scaled down.
                    float sideways = Mathf.Clamp(Vector3.SignedAngle(transform.forward, flatSight, up), -maxYaw, maxYaw);
                    float updown = Mathf.Clamp(Vector3.SignedAngle(flatSight, sight, Vector3.Cross(up, flatSight)), -maxPitch, maxPitch);
                    Vector3 axis = Vector3.Cross(up, flatSight).normalized;
                    Apply(ref chest, Quaternion.AngleAxis(sideways * chestYaw * weight, up)
                        * Quaternion.AngleAxis(updown * chestPitch * weight, axis));
                    Apply(ref head, Quaternion.AngleAxis(sideways * headYaw * weight, up)
                        * Quaternion.AngleAxis(updown * headPitch * weight, axis));
                }
            }
        }

        // how much a throw is playing on the gesture layer, blended through
        // transitions and scaled by the layer's weight
        float ThrowWeight()
        {
            if (gesture < 0) return 0f;
            AnimatorStateInfo now = animator.GetCurrentAnimatorStateInfo(gesture);
            float share;
            if (animator.IsInTransition(gesture))
            {
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(gesture);
                float amount = animator.GetAnimatorTransitionInfo(gesture).normalizedTime;
                // During a crossfade, each side adds its own share. A throw into a throw therefore
                // stays at 1, and a throw out to something else falls off linearly.
                share = (IsThrow(now) ? 1f - amount : 0f) + (IsThrow(next) ? amount : 0f);
            }
            else share = IsThrow(now) ? 1f : 0f;
            return Mathf.Clamp01(share) * animator.GetLayerWeight(gesture);
        }

        static bool IsThrow(AnimatorStateInfo state)
        {
            return state.IsName("ThrowCycle") || state.IsName("SwallowThrow") || state.IsName("SwallowAirThrow");
        }

        bool Busy(int layer)
        {
            // A layer counts as busy if it holds any clip, or is blending into one. Missing layers
            // (-1) never count as busy.
            return layer >= 0 && (animator.GetCurrentAnimatorClipInfoCount(layer) > 0
                || animator.IsInTransition(layer) && animator.GetNextAnimatorClipInfoCount(layer) > 0);
        }

        // the part of a rotation about one axis, for reading a pose's lean out
        // of its turn
        static Quaternion Twist(Quaternion turn, Vector3 axis)
        {
            Vector3 part = Vector3.Project(new Vector3(turn.x, turn.y, turn.z), axis);
            // This is the swing–twist split: the vector part is projected onto the axis, w is
            // kept, and the result is renormalized.
            Quaternion twist = new Quaternion(part.x, part.y, part.z, turn.w);
            float length = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            // When there is no component along the axis and w is 0, the twist is undefined, so
            // identity is used.
            return length < 1e-6f ? Quaternion.identity : new Quaternion(twist.x / length, twist.y / length, twist.z / length, twist.w / length);
        }

        // puts the bone back to what this wrote over: if nothing moved it since,
        // the rest is put back; if something did, what it holds now becomes its
        // rest
        static void Restore(ref Bone bone)
        {
            if (!bone.transform) return;
            Quaternion now = bone.transform.localRotation;
            // A near-exact match means nothing else wrote to the bone since this did, so the old
            // rest can be restored. Otherwise the Animator has posed it fresh.
            if (bone.has && Mathf.Abs(Quaternion.Dot(now, bone.written)) > 0.999999f)
                bone.transform.localRotation = bone.rest;
            else bone.rest = now;
            bone.written = bone.transform.localRotation;
            bone.has = true;
        }

        static void Apply(ref Bone bone, Quaternion turn)
        {
            if (!bone.transform) return;
            bone.transform.rotation = turn * bone.transform.rotation;
            bone.written = bone.transform.localRotation;
        }
    }
}
