using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    // The count of ice needles Haku carries, shown orbiting her. The needles
    // last as long as she stands still.
    public class IceNeedles : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterModel model;
        private Transform holder;
        private readonly List<Transform> needles = new List<Transform>();
        private float spin;

        public static int Count(CharacterBody body)
        {
            // No buff asset means no needles, not an error.
            if (!body || !HakuBuffs.needleBuff)
                return 0;
            return body.GetBuffCount(HakuBuffs.needleBuff);
        }

        public static void Add(CharacterBody body, int count = 1)
        {
            if (!NetworkServer.active || !body || !HakuBuffs.needleBuff)
                return;
            // These tick down on their own. While she's standing still they
            // are held, otherwise they run out.
            for (int i = 0; i < count; i++)
                body.AddTimedBuff(HakuBuffs.needleBuff, 8f);
            // Counted even when the body's buff add is ignored; only the server reaches here.
            HakuStats.needlesEarned += count;
        }

        // Takes every needle off her and says how many there were.
        public static int Cash(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !HakuBuffs.needleBuff)
                return 0;
            int count = body.GetBuffCount(HakuBuffs.needleBuff);
            if (count > 0)
            {
                // Clearing the timers alone can leave untimed stacks, so the loop strips what
                // remains.
                body.ClearTimedBuffs(HakuBuffs.needleBuff);
                while (body.HasBuff(HakuBuffs.needleBuff))
                    body.RemoveBuff(HakuBuffs.needleBuff);
            }
            return count;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        // Still means the feet on the ground and no move input.
        public static bool StandingStill(CharacterBody body)
        {
            return body && body.characterMotor && body.characterMotor.isGrounded
                && body.inputBank && body.inputBank.moveVector.sqrMagnitude < 0.01f;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !HakuBuffs.needleBuff)
                return;
            // While she stands still, the needles' timers are pushed back by
            // the time that just passed, so they do not run out.
            if (!StandingStill(body) || !body.HasBuff(HakuBuffs.needleBuff))
                return;
            // The buff timers are read through reflection on a non-public field; if it is not
            // found the hold is skipped and the needles expire as usual.
            var timed = timedBuffsField?.GetValue(body) as List<CharacterBody.TimedBuff>;
            if (timed == null)
                return;
            foreach (var buff in timed)
                if (buff.buffIndex == HakuBuffs.needleBuff.buffIndex)
                    buff.timer += Time.fixedDeltaTime;
        }

        void LateUpdate()
        {
            if (!body)
                return;

            if (!model && body.modelLocator && body.modelLocator.modelTransform)
                model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();

            // The display stops at 24 needles; the buff count itself is not capped.
            int count = Mathf.Min(Count(body), 24);
            // None while dead, inside a mirror or invisible.
            if (!body.healthComponent || !body.healthComponent.alive || body.HasBuff(HakuBuffs.mirrorBuff)
                || (model && model.invisibilityCount > 0))
                count = 0;

            if (count > 0 && !holder)
                holder = new GameObject("HakuIceNeedles").transform;

            // Without the prefab this loop never runs and no needles are shown.
            while (needles.Count < count && HakuAssets.orbitNeedlePrefab)
            {
                var needle = UnityEngine.Object.Instantiate(HakuAssets.orbitNeedlePrefab, holder).transform;
                needle.gameObject.AddComponent<ScaleIn>().duration = 0.18f;
                needles.Add(needle);
            }
            while (needles.Count > count)
            {
                var go = needles[needles.Count - 1];
                needles.RemoveAt(needles.Count - 1);
                if (go)
                    Destroy(go.gameObject);
            }

            if (!holder)
                return;

            spin += Time.deltaTime * 70f;
            holder.position = body.corePosition + Vector3.up * 0.15f;
            holder.rotation = Quaternion.Euler(12f, spin, 0f);

            // One ring, staggered up and down once there are more than twelve.
            int total = needles.Count;
            // The ring widens with the count: 12 needles sit at 1.05, 24 at 1.35.
            float radius = 0.75f + 0.025f * total;
            for (int i = 0; i < total; i++)
            {
                float angle = 360f / Mathf.Max(1, total) * i;
                // Above twelve, even slots sit 0.12 up and odd ones 0.12 down so adjacent needles
                // do not overlap.
                float height = total > 12 ? (i % 2 == 0 ? 0.12f : -0.12f) : 0f;
                Quaternion around = Quaternion.Euler(0f, angle, 0f);
                Transform needle = needles[i];
                needle.localPosition = around * Vector3.forward * radius + Vector3.up * height;
                // Turned 90 degrees so each needle lies along the ring rather than pointing out of
                // it.
                needle.localRotation = around * Quaternion.Euler(0f, 90f, 0f);
            }
        }

        void OnDestroy()
        {
            if (holder)
                Destroy(holder.gameObject);
        }

        private static readonly System.Reflection.FieldInfo timedBuffsField =
            typeof(CharacterBody).GetField("timedBuffs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
    }

    // Running totals, kept in one place. Report hands them out and starts
    // them again from zero.
    public static class HakuStats
    {
        public static int needlesEarned, needlesCashed, sensatsus, mirrorsPlaced, volleys, domes, dances, reflections;

        public static string Report()
        {
            string report = string.Format(
                "\n    needles earned {0}, cashed {1} in {2} Sensatsu, mirrors placed {3}, volleys from mirrors {4}, domes {5}, dances {6}, reflected blows {7}",
                needlesEarned, needlesCashed, sensatsus, mirrorsPlaced, volleys, domes, dances, reflections);
            // Every counter is set back to zero after the text is built, so each call reports only
            // what happened since the last.
            needlesEarned = needlesCashed = sensatsus = mirrorsPlaced = volleys = domes = dances = reflections = 0;
            return report;
        }
    }
}
