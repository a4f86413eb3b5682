/*
 * Plays a character intro: the body is hidden and held in place while a scripted camera waits for
 * a clear screen, for at most six seconds. A mirror holding a posed clone then rises at the feet
 * and shatters at the burst time to reveal the body, and an animation takes the mask off. Every
 * step is timed by ShowTime, counted from when the show starts rather than from entering the
 * state. One-shot flags make each step fire once in FixedUpdate. MaskInHand pins the mask bone to
 * the right hand from Take until MaskGone destroys it, and OnExit undoes whatever the steps left
 * behind.
 */
using EntityStates;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.SkillStates
{
    public class HakuIntro : BaseState
    {
        private const float maxWait = 6f;
        private const float burstAt = 1.35f;
        private const float maskOffLength = 2f;
        /// <summary>
        /// The mask is taken between the burst at 1.35 and its removal at 2.25, while the 2-second
        /// MaskOff clip started at the burst is still playing.
        /// </summary>
        private const float maskTakenAt = 1.8833334f;
        private const float maskGoneAt = 2.25f;
        /// <summary>
        /// Comes to 3.7 seconds of show time, and skippableAfter to 1.65.
        /// </summary>
        private const float duration = burstAt + 2.35f;
        private const float skippableAfter = burstAt + 0.3f;

        private CharacterModel characterModel;
        private ChildLocator children;
        private AimAnimator aimAnimator;
        private IntroCamera introCamera;

        private Vector3 feet;
        private Vector3 forward;
        private bool hidden;

        private bool showing;
        private float showStart;
        /// <summary>
        /// Counts fixed time from showStart; Update uses age instead, so the camera is fed frame
        /// time.
        /// </summary>
        private float ShowTime => fixedAge - showStart;

        private GameObject mirror;
        private bool burst;
        private bool taken;
        private bool gone;
        private MaskInHand mask;
        private bool keepsMask;

        public override void OnEnter()
        {
            base.OnEnter();

            Transform model = GetModelTransform();
            children = model ? model.GetComponent<ChildLocator>() : null;

            feet = characterBody.footPosition;
            forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            // If the flattened heading is near zero length, world forward is used, so the mirror's
            // LookRotation and the camera always get a usable direction.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;

            characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel)
            {
                // hidden records that this state owes one decrement. Reveal pays it once, though
                // both Burst and OnExit call it.
                characterModel.invisibilityCount++;
                hidden = true;
            }

            aimAnimator = GetAimAnimator();
            // Stays disabled for the whole state and is re-enabled in OnExit.
            if (aimAnimator) aimAnimator.enabled = false;

            introCamera = new IntroCamera(gameObject, feet, forward,
                new IntroCamera.Shot(0f, 6f, 4.6f, 1.2f, 1.25f, 50f),
                new IntroCamera.Shot(burstAt, 2f, 3.4f, 1.25f, 1.25f, 48f),
                new IntroCamera.Shot(1.8f, 8f, 2.4f, 1.35f, 1.3f, 44f),
                new IntroCamera.Shot(maskGoneAt, 14f, 1.25f, 1.42f, 1.38f, 34f),
                new IntroCamera.Shot(duration - 0.4f, 18f, 1.05f, 1.42f, 1.38f, 30f),
                new IntroCamera.Shot(duration, -165f, 5.2f, 1.9f, 1.5f, 55f)
            );

            // The invincibility the unmasking banks could wear off in midair, before any input was read.
            if (NetworkServer.active) characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);

            // Lifting off, a burst of velocity bolts us into the sky — hold still for the trapping.
            if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void Update()
        {
            base.Update();
            // Until the show starts the camera is held at time zero.
            introCamera.Update(showing ? age - showStart : 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Our authority computes our position; a held-still remote copy would be overwritten every physics frame.
            if (isAuthority && characterMotor)
            {
                // Anything that pushes the motor mid-rise still decides where we land.
                characterMotor.moveDirection = Vector3.zero;
                // Horizontal motion and any upward speed are dropped, but a fall is kept. For
                // example, (3, 5, 2) becomes (0, 0, 0) and (3, -4, 2) becomes (0, -4, 0).
                characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
            }

            if (!showing)
            {
                // The show waits for a clear screen, or until the wait runs out.
                if (!IntroCamera.ScreenClear() && fixedAge < maxWait) return;

                showing = true;
                showStart = fixedAge;
                // Sampled once. It decides whether a MaskInHand is added and whether the mask is
                // hidden later.
                keepsMask = HakuSkins.Masked(characterBody);
                Rise();
            }

            float t = ShowTime;

            // The checks use >=, so a long step past several thresholds fires them all in this
            // order. Burst creates the mask before Take needs it in the same frame.
            if (!burst && t >= burstAt) Burst();
            if (!taken && t >= maskTakenAt)
            {
                taken = true;
                if (mask) mask.Take();
            }
            if (!gone && t >= maskGoneAt) MaskGone();

            // Every copy runs the steps above, but only the authority ends the state.
            if (!isAuthority) return;

            // Ends at 3.7 seconds of show time, or from 1.65 seconds on if WantsToGo reports
            // input.
            if (t >= duration || (t >= skippableAfter && WantsToGo()))
                outer.SetNextStateToMain();
        }

        private void Rise()
        {
            if (HakuAssets.mistEffect)
            {
                EffectManager.SpawnEffect(HakuAssets.mistEffect, new EffectData
                {
                    origin = feet,
                    scale = 4.5f,
                    genericFloat = 2.5f
                }, false);
            }

            if (!HakuAssets.mirrorPrefab) return;

            // Our heading points the glass face (its reflection reads toward -Z) at us.
            mirror = Object.Instantiate(HakuAssets.mirrorPrefab, feet - forward * 0.15f, Quaternion.LookRotation(forward));
            ScaleIn pop = mirror.AddComponent<ScaleIn>();
            pop.duration = 0.45f;
            pop.startScale = 0.02f;

            // The reflection is a clone parented to the pane's Reflection child. Scale the clone,
            // never the pane.
            Transform reflection = mirror.transform.Find("Reflection");
            if (reflection && HakuAssets.clonePrefab)
            {
                GameObject clone = Object.Instantiate(HakuAssets.clonePrefab, reflection);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                // The 1.17 scale is relative to the Reflection child.
                clone.transform.localScale = Vector3.one * 1.17f;
                Reflections.Dress(clone, true, HakuSkins.InKimono(characterBody));

                // The reflection holds its seal pose until the mirror breaks.
                Animator ghost = clone.GetComponent<Animator>();
                if (ghost) ghost.Play("SealHoldBody", ghost.GetLayerIndex("FullBody, Override"), 0f);
            }

            if (HakuAssets.mirrorRiseEffect)
            {
                EffectManager.SpawnEffect(HakuAssets.mirrorRiseEffect, new EffectData
                {
                    origin = feet,
                    scale = 1.4f
                }, false);
            }

            Util.PlaySound(HakuSounds.ice, gameObject);
        }

        private void Burst()
        {
            burst = true;

            // Used when the mirror or its Center child is missing.
            Vector3 origin = feet + Vector3.up * 1.6f;
            if (mirror)
            {
                Transform eye = mirror.transform.Find("Center");
                if (eye) origin = eye.position;
                // Destroying the mirror also removes the clone parented under it.
                Object.Destroy(mirror);
            }

            if (HakuAssets.shatterEffect)
            {
                EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData
                {
                    origin = origin,
                    scale = 1.6f
                }, false);
            }

            Util.PlaySound(HakuSounds.shatter, gameObject);

            Reveal();
            ShowMask(true);

            Transform model = GetModelTransform();
            // Without a model, a ChildLocator, or with the mask kept, mask stays null and the Take
            // step does nothing.
            if (model && children && !keepsMask)
            {
                mask = model.gameObject.AddComponent<MaskInHand>();
                mask.maskBone = children.FindChild("MaskBone");
                mask.hand = children.FindChild("HandR");
            }

            // The MaskOff clip runs over maskOffLength seconds through its playback-rate
            // parameter.
            PlayCrossfade("FullBody, Override", "MaskOff", "Roll.playbackRate", maskOffLength, 0.05f);
            StormVoice.Say(gameObject, HakuVoiceLines.Intro);
        }

        private void MaskGone()
        {
            gone = true;
            // A kept mask stays shown, since Burst turned it on.
            if (keepsMask) return;

            Transform hand = children ? children.FindChild("HandR") : null;
            if (hand && HakuAssets.sealFlashEffect)
            {
                EffectManager.SpawnEffect(HakuAssets.sealFlashEffect, new EffectData
                {
                    origin = hand.position,
                    scale = 1f
                }, false);
            }

            ShowMask(false);

            // Removing the component ends its LateUpdate pinning, so the bone returns to animation
            // control.
            if (mask) Object.Destroy(mask);
            mask = null;
        }

        private void ShowMask(bool on)
        {
            Transform masked = children ? children.FindChild("HakuMask") : null;
            if (masked) masked.gameObject.SetActive(on);
        }

        private void Reveal()
        {
            if (!hidden) return;

            hidden = false;
            if (characterModel) characterModel.invisibilityCount--;
        }

        private bool WantsToGo()
        {
            if (!inputBank) return false;

            // A squared magnitude of 0.04 means a stick push of at least 0.2.
            return inputBank.moveVector.sqrMagnitude > 0.04f
                || inputBank.jump.down
                || inputBank.sprint.down
                || inputBank.skill1.down
                || inputBank.skill2.down
                || inputBank.skill3.down
                || inputBank.skill4.down;
        }

        public override void OnExit()
        {
            Reveal();

            if (mirror) Object.Destroy(mirror);
            // Covers leaving before MaskGone ran, including before the burst; a kept mask is left
            // as it is.
            if (!gone && !keepsMask)
            {
                ShowMask(false);
                if (mask) Object.Destroy(mask);
            }
            if (aimAnimator) aimAnimator.enabled = true;

            introCamera.Release();

            // Matches the buff added on the server in OnEnter.
            if (NetworkServer.active) characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);

            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);

            base.OnExit();
        }

        // Held back until the showpiece runs and has been given its moment.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the show starts and for its first 1.65 seconds, only death-priority states
            // can interrupt; after that, skill priority can.
            return showing && ShowTime >= skippableAfter ? InterruptPriority.Skill : InterruptPriority.Death;
        }
    }

    // Keeps the mask bone in the hand once the mask has been taken.
    public class MaskInHand : MonoBehaviour
    {
        /// <summary>
        /// Both are assigned by the intro right after AddComponent.
        /// </summary>
        public Transform maskBone;
        public Transform hand;

        private bool held;
        private Vector3 localPosition;
        private Quaternion localRotation;

        public void Take()
        {
            // With either transform missing, held stays false and LateUpdate does nothing.
            if (!maskBone || !hand) return;

            held = true;
            // Stores the bone's pose in the hand's local space at the moment of taking.
            localPosition = hand.InverseTransformPoint(maskBone.position);
            localRotation = Quaternion.Inverse(hand.rotation) * maskBone.rotation;
        }

        private void LateUpdate()
        {
            if (!held || !maskBone || !hand) return;

            // Runs after animation each frame and reapplies the stored offset, so the bone follows
            // the hand wherever it moves.
            maskBone.SetPositionAndRotation(hand.TransformPoint(localPosition), hand.rotation * localRotation);
        }
    }
}
