/*
 * Freezes the attacker's animator for 0.05 seconds on each direct hit dealt by a body that isMine
 * accepts. Init subscribes to the server's damage event and stores the filter. The handler finds
 * the model's Animator and hands it to a Pause component, which it adds once and then reuses.
 * Pause zeroes the animator's speed and restores it in Update.
 */
using System;
using RoR2;
using UnityEngine;

namespace HakuMod.Modules
{
    // A short freeze of the attacker's animation on each of its hits, for weight.
    public static class HitStop
    {
        private const float duration = 0.05f;
        private static Func<CharacterBody, bool> isMine;

        public static void Init(Func<CharacterBody, bool> isMine)
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            HitStop.isMine = isMine;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            CharacterBody attacker = report?.attackerBody;
            if (!attacker || report.damageInfo == null || !isMine(attacker)) return;
            // damage over time ticks aren't hits
            if ((report.damageInfo.damageType.damageType & DamageType.DoT) != 0) return;
            ModelLocator locator = attacker.GetComponent<ModelLocator>();
            Animator animator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<Animator>() : null;
            if (!animator) return;
            Pause pause = animator.GetComponent<Pause>();
            if (!pause) pause = animator.gameObject.AddComponent<Pause>();
            pause.Hold(animator, duration);
        }

        // holds the animator still until the time is up, then gives back its speed
        private class Pause : MonoBehaviour
        {
            private Animator animator;
            private float speed = 1f;
            private float until = -1f;

            public void Hold(Animator target, float time)
            {
                // Only a fresh hold saves the speed. A hit at 1.00 holds until 1.05, and a second
                // hit at 1.03 extends the hold to 1.08 without saving the zeroed speed, so Update
                // restores the original.
                if (until < 0f)
                {
                    animator = target;
                    speed = target.speed;
                    target.speed = 0f;
                }
                until = Time.time + time;
            }

            private void Update()
            {
                // An until value below zero means nothing is held.
                if (until < 0f || Time.time < until) return;
                if (animator) animator.speed = speed;
                until = -1f;
            }
        }
    }
}
