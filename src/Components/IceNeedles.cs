/*
 * Keeps a stack of timed needle buffs on a body and draws the needles as a spinning ring. The
 * static Count, Add and Cash read and change the stack, with Add and Cash working on the server
 * only. The component, placed on a body, stops the buff timers on the server while she stands
 * still. In LateUpdate it keeps up to 24 needle objects in a separate holder that follows the
 * body. HakuStats gathers counters that Report prints and then resets.
 */
using HakuMod.Survivors.Haku.Components;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    public class IceNeedles : MonoBehaviour
    {
        /// <summary>
        /// Reaches CharacterBody's timedBuffs list by reflection; if the field is not found, this
        /// is null and FixedUpdate does nothing.
        /// </summary>
        static readonly FieldInfo timedBuffsField = typeof(CharacterBody).GetField("timedBuffs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        public static int Count(CharacterBody body) => body && HakuBuffs.needleBuff ? body.GetBuffCount(HakuBuffs.needleBuff) : 0;

        public static void Add(CharacterBody body, int count = 1)
        {
            if (!NetworkServer.active || !body || !HakuBuffs.needleBuff) return;
            // Each needle is its own 8-second timed buff, so stacks run out one at a time.
            for (int i = 0; i < count; i++) body.AddTimedBuff(HakuBuffs.needleBuff, 8f);
            HakuStats.needlesEarned += count;
        }

        // Spends every needle at once and returns how many there were.
        public static int Cash(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !HakuBuffs.needleBuff) return 0;
            int count = body.GetBuffCount(HakuBuffs.needleBuff);
            if (count > 0) {
                // Clears the timers, then removes any stacks still left; the returned count was
                // read before clearing.
                body.ClearTimedBuffs(HakuBuffs.needleBuff);
                while (body.HasBuff(HakuBuffs.needleBuff)) body.RemoveBuff(HakuBuffs.needleBuff);
            }
            return count;
        }

        CharacterBody body;
        CharacterModel model;
        readonly List<Transform> needles = new List<Transform>();
        Transform holder;
        float spin;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public static bool StandingStill(CharacterBody body)
        {
            // A threshold of 0.01 on the squared length means a move input shorter than 0.1.
            return body && body.characterMotor && body.characterMotor.isGrounded && body.inputBank && body.inputBank.moveVector.sqrMagnitude < 0.01f;
        }

        // Frozen while standing still: CharacterBody ticks every timed buff down by fixedDeltaTime, so
        // ticking it back up each FixedUpdate nets zero and the count holds until she moves off.
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !HakuBuffs.needleBuff || !StandingStill(body) || !body.HasBuff(HakuBuffs.needleBuff)) return;
            // If the field is missing or holds a different type, the pattern fails and nothing
            // changes.
            if (timedBuffsField?.GetValue(body) is not List<CharacterBody.TimedBuff> list) return;
            foreach (CharacterBody.TimedBuff buff in list)
                if (buff.buffIndex == HakuBuffs.needleBuff.buffIndex) buff.timer += Time.fixedDeltaTime;
        }

        private void LateUpdate()
        {
            if (!body) return;
            if (!model && body.modelLocator && body.modelLocator.modelTransform)
                model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            // At most 24 needles are ever shown, whatever the stack size.
            int wanted = Mathf.Min(Count(body), 24);
            // Hidden when she is dead, inside a mirror or made invisible.
            if (!body.healthComponent || !body.healthComponent.alive || body.HasBuff(HakuBuffs.mirrorBuff)
                || (model && model.invisibilityCount > 0)) wanted = 0;
            // The holder is a root object, not a child of the body, which is why OnDestroy
            // destroys it separately.
            if (wanted > 0 && !holder) holder = new GameObject("HakuIceNeedles").transform;
            // If the prefab is missing, no needles are added.
            while (needles.Count < wanted && HakuAssets.orbitNeedlePrefab) {
                Transform needle = Instantiate(HakuAssets.orbitNeedlePrefab, holder).transform;
                needle.gameObject.AddComponent<ScaleIn>().duration = 0.18f;
                needles.Add(needle);
            }
            // Extra needles are removed from the end of the list.
            while (needles.Count > wanted) {
                Transform last = needles[needles.Count - 1];
                needles.RemoveAt(needles.Count - 1);
                if (last) Destroy(last.gameObject);
            }
            // The holder follows the body but never inherits its rotation; each needle is turned about the
            // holder's own up to its own heading around the ring.
            if (!holder) return;
            spin += Time.deltaTime * 70f;
            holder.position = body.corePosition + Vector3.up * 0.15f;
            holder.rotation = Quaternion.Euler(12f, spin, 0f);
            int count = needles.Count;
            // The ring widens with the count; 24 needles give a radius of 0.75 + 0.6 = 1.35.
            float radius = 0.75f + 0.025f * count;
            for (int i = 0; i < count; i++) {
                // Needles are spaced evenly; 8 needles are 45 degrees apart.
                float facing = 360f / Mathf.Max(1, count) * i;
                // Above 12 needles, they alternate 0.12 up and 0.12 down.
                float weave = count > 12 ? (i % 2 == 0 ? 0.12f : -0.12f) : 0f;
                Quaternion aim = Quaternion.Euler(0f, facing, 0f);
                Transform needle = needles[i];
                needle.localPosition = aim * Vector3.forward * radius + Vector3.up * weave;
                // The extra 90 degrees points each needle along the ring rather than outward.
                needle.localRotation = aim * Quaternion.Euler(0, 90, 0);
            }
        }

        private void OnDestroy()
        {
            if (holder) Destroy(holder.gameObject);
        }
    }

    public static class HakuStats
    {
        /// <summary>
        /// Static counters shared across the whole run.
        /// </summary>
        public static int needlesEarned, needlesCashed, sensatsus;
        public static int mirrorsPlaced, volleys, domes, dances, reflections;

        public static string Report()
        {
            string line = $"\n    needles earned {needlesEarned}, cashed {needlesCashed} in {sensatsus} Sensatsu, mirrors placed {mirrorsPlaced}, volleys from mirrors {volleys}, domes {domes}, dances {dances}, reflected blows {reflections}";
            // Resets the counters, so each report covers only the time since the previous one.
            needlesEarned = needlesCashed = sensatsus = mirrorsPlaced = volleys = domes = dances = reflections = 0;
            return line;
        }
    }
}
