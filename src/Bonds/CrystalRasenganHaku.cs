using KizunaMod;
using KizunaMod.Components;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Bonds
{
    // Haku raises a tower of mirrors over the target. Each mirror ripples as the
    // climb reaches it, the partner's Rasengan is frozen, the mirrors break as
    // the dive comes down past them, and needle waves spread out at impact
    // before the last burst.
    public class CrystalRasenganHaku : HakuKizunaPart
    {
        // seven needles a wave, each wave turned a little from the last
        const int shardsPerWave = 7;

        int climbsSeen;
        bool[] broken;
        int wavesDone;

        public override void OnEnter()
        {
            base.OnEnter();
            if (combo == null) return;

            Arrive(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            int layers = KizunaCombos.TowerCount(combo);
            for (int i = 0; i < layers; i++)
                Raise(KizunaCombos.TowerMirror(combo, target, forward, i), KizunaCombos.TowerOut(combo, forward, i), Vector3.up, combo["mirrorScale"], 0.06f * i);
            broken = new bool[layers];
            HakuKizunaPart.Frost(target, 1.6f);
            Risen();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (combo == null) return;

            // A while loop lets several ripples catch up within one tick, and each mirror ripples
            // only once.
            while (climbsSeen < mirrors.Count && fixedAge >= KizunaCombos.TowerClimb(combo, climbsSeen))
                Ripple(mirrors[climbsSeen++], 1.3f);

            if (Passed("freeze")) Freeze();

            // mirrors break as the dive comes down past them
            if (fixedAge >= combo["dive"]) BreakPassed();

            // the needle waves, one every 0.05 s from the impact on
            int waves = Mathf.RoundToInt(combo["needleWaves"]);
            while (wavesDone < waves && fixedAge >= combo["impact"] + 0.05f * wavesDone) Shards(wavesDone++);

            if (Passed("burst")) LastBurst(false);
        }

        void Freeze()
        {
            Seal();
            Transform anchor = KizunaMod.Kizuna.Anchor(partner ? partner.gameObject : null, "Rasengan");
            if (anchor && !anchor.GetComponent<IceCoat>())
            {
                IceCoat coat = anchor.gameObject.AddComponent<IceCoat>();
                coat.spikes = 12;
                coat.spikeLength = 1.1f;
            }
        }

        // the dive's top falls from the tower's height to the target between the
        // dive and the impact, faster as it goes; each mirror it has come down
        // past breaks
        void BreakPassed()
        {
            float tower = combo["topHeight"];
            // This is the fraction of the way from dive to impact. The span is at least 0.05 s, so
            // it never divides by zero.
            float progress = Mathf.Clamp01((fixedAge - combo["dive"]) / Mathf.Max(0.05f, combo["impact"] - combo["dive"]));
            // The top falls as tower × (1 − t²), which is slow at first and fast near impact. At t
            // = 0.5 a 12 m tower's top stands at 9 m.
            float top = tower * (1f - progress * progress);
            // Mirrors are checked from the top down. A mirror breaks once its center height above
            // the target reaches or passes the falling top.
            for (int i = mirrors.Count - 1; i >= 0; i--)
            {
                if (broken[i]) continue;
                if (mirrors[i].center.y - target.y < top) continue;
                broken[i] = true;
                // Only the highest mirror is flagged as the last one.
                HakuKizunaPart.Burst(mirrors[i], i == mirrors.Count - 1, 1.1f);
                Util.PlaySound(HakuSounds.shatter, gameObject);
            }
        }

        void Shards(int wave)
        {
            // every wave starts from the target and spreads around it
            Vector3 at = target + Vector3.up;
            // The large shatter plays only with the first wave.
            if (wave == 0 && HakuAssets.shatterEffect)
                EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData { origin = at, scale = 4f }, false);
            for (int i = 0; i < shardsPerWave; i++)
            {
                // The seven needles are 360/7 ≈ 51.4° apart. Each wave is offset by a further 23°,
                // so the waves do not line up.
                Vector3 way = Quaternion.AngleAxis(360f / shardsPerWave * i + 23f * wave, Vector3.up) * forward;
                HakuMod.Survivors.Haku.Components.HakuShots.Visual(HakuMod.Survivors.Haku.Components.HakuShots.Look.IceNeedle, at, at + way * 9f + Vector3.up * UnityEngine.Random.Range(-0.5f, 1.5f), 0.2f);
            }
            Util.PlaySound(HakuSounds.iceThrow, gameObject);

            // Damage is dealt once for each wave, across a 9 m radius. The needles are only
            // visual.
            Strike(at, 9f, combo["needleDamage"], 0.5f);
        }
    }
}
