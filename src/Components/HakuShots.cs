using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    // The single path from firing a round to the hit it lands: everyone sees the
    // round, and the damage is dealt when it arrives.
    public static class HakuShots
    {
        private const float senbonSpeed = 110f;
        private const float needleSpeed = 75f;
        private const float swallowSpeed = 45f;
        private const float huntReach = 15f;

        public static int fired;
        public static int landed;

        // What the round is, in EffectData.genericUInt: the look in the low
        // nibble, the swing above it
        public enum Look : uint
        {
            Senbon,
            IceNeedle,
            Swallow,
            Dash,
            Double
        }

        // what a round deals and what it earns on the way in
        public struct Shot
        {
            public float damageCoefficient;
            public bool crit;
            public float procCoefficient;
            public DamageSource source;

            public bool earnsNeedle;
            public DamageAPI.ModdedDamageType mark;
            public bool marked;

            public bool hunts;
            public float radius; // > 0 and the round breaks apart and hits an area
            public bool last; // shakes the view where it bursts
            public bool quiet; // bursts with the quiet shatter
            public bool burns; // lights kizuna on whatever it lands on
        }

        // packs a pose with the masked and kimono flags
        public static uint DoubleCode(int pose, bool masked, bool kimono)
        {
            // Bit 8 and bit 16 sit above a pose of 0 to 7, so a pose of 3 that is masked and in
            // kimono packs to 3 | 8 | 16 = 27.
            return (uint)(pose | (masked ? 8 : 0) | (kimono ? 16 : 0));
        }

        static GameObject Prefab(Look look)
        {
            switch (look)
            {
                case Look.IceNeedle: return HakuAssets.iceNeedleEffect;
                case Look.Swallow: return HakuAssets.swallowEffect;
                case Look.Dash:
                case Look.Double: return HakuAssets.dashEffect;
                default: return HakuAssets.senbonEffect;
            }
        }

        static float Speed(Look look)
        {
            switch (look)
            {
                case Look.Swallow: return swallowSpeed;
                case Look.IceNeedle: return needleSpeed;
                default: return senbonSpeed;
            }
        }

        // how long a round sent that way takes, so a move can know when a move
        // made on it will have landed
        public static float FlightTime(Look look, Vector3 from, Vector3 to)
        {
            // The flight time is distance over speed, kept between 0.04 s and 1 s. For example, a
            // senbon at 22 m takes 0.2 s, and a swallow at 90 m would take 2 s but is held to 1 s.
            return Mathf.Clamp(Vector3.Distance(from, to) / Speed(look), 0.04f, 1f);
        }

        // Fires one round and runs it all. from is where the round leaves the hand
        public static void Fire(CharacterBody owner, Vector3 from, HurtBox target,
            Look look, Shot shot, float delay = 0f, float flight = -1f, uint swing = 0u)
        {
            // Damage is dealt only on the server. A missing owner or target fires nothing and is
            // not counted.
            if (!NetworkServer.active || !owner || !target) return;
            fired++;

            // measured where it left, not where it was aimed
            if (HakuSurvivor.IsHaku(owner) && Bonds.HakuKizuna.LitAt(from)) shot.burns = true;
            // This is captured now, so a target that dies during the delay can still be hunted for
            // from where it stood.
            Vector3 seen = target.transform.position; // where the target stood when fired

            // The delay is measured from this call. The visual and the damage both start only once
            // it has passed.
            Later.Do(delay, () =>
            {
                if (!owner) return;

                // A target that died during the delay is replaced here, or the round is dropped,
                // before any visual is spawned.
                HurtBox aimed = Hunted(owner, target, seen, shot);
                if (!aimed) return; // nothing left in reach to aim at: gone, no sound
                Vector3 to = aimed.transform.position;

                // A flight of zero or less means the time is worked out from the look's speed and
                // the distance.
                float time = flight > 0f ? flight : FlightTime(look, from, to);
                // The effect is tied to the health object, so clients can follow a target that
                // moves while the round is in flight.
                Visual(look, from, to, time, aimed.healthComponent.gameObject, swing);

                // and the damage when it arrives, wherever that now is
                Later.Do(time, () =>
                {
                    if (!owner) return;
                    if (aimed && aimed.healthComponent && aimed.healthComponent.alive)
                        to = aimed.transform.position; // a target that walked
                    // The hunt runs a second time at arrival, searching around the last known
                    // position, because the target may have died while the round was in flight.
                    HurtBox home = Hunted(owner, aimed, to, shot);

                    // a burst strikes where the target is, or where it stood if
                    // nothing is left there
                    if (shot.radius > 0f) Burst(owner, home ? home.transform.position : to, shot);
                    else if (home) Hit(owner, home, shot);
                });
            });
        }

        // a round whose foe is already gone takes the nearest one still standing
        // if it hunts, otherwise nothing
        static HurtBox Hunted(CharacterBody owner, HurtBox target, Vector3 where, Shot shot)
        {
            if (target && target.healthComponent && target.healthComponent.alive) return target;
            return shot.hunts ? Targets.Nearest(Targets.TeamOf(owner), where, huntReach) : null;
        }

        static void Burst(CharacterBody owner, Vector3 point, Shot shot)
        {
            // Counted once for each burst, not once for each body the blast catches.
            landed++;
            BlastAttack blast = new BlastAttack()
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                teamIndex = Targets.TeamOf(owner),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = point,
                radius = shot.radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = shot.damageCoefficient * owner.damage,
                baseForce = 150f,
                crit = shot.crit,
                damageType = TypeOf(shot.source),
                procCoefficient = shot.procCoefficient
            };
            if (shot.earnsNeedle) DamageAPI.AddModdedDamageType(blast, HakuDamage.needle);
            if (shot.marked) DamageAPI.AddModdedDamageType(blast, shot.mark);
            // The modded damage types have to be added before Fire, because the blast carries them
            // into every hit.
            BlastAttack.Result result = blast.Fire();

            // kizuna is lit only where the blast actually landed
            if (shot.burns && result.hitPoints != null)
                foreach (BlastAttack.HitPoint hit in result.hitPoints)
                    Bonds.HakuKizuna.Burn(owner, hit.hurtBox ? hit.hurtBox.healthComponent : null);

            // The quiet shatter is used only if that asset exists. Otherwise the normal shatter
            // plays.
            GameObject shatter = shot.quiet && HakuAssets.shatterQuietEffect
                ? HakuAssets.shatterQuietEffect : HakuAssets.shatterEffect;
            if (shatter)
                EffectManager.SpawnEffect(shatter, new EffectData { origin = point, scale = shot.radius * 0.45f }, true);
            if (HakuAssets.hitSparkEffect)
                EffectManager.SpawnEffect(HakuAssets.hitSparkEffect, new EffectData { origin = point, scale = 1.5f }, true);
            if (shot.last)
                ShakeEmitter.CreateSimpleShakeEmitter(point, new Wave { amplitude = 1.6f, frequency = 22f, cycleOffset = 0f }, 0.25f, 30f, true);
        }

        // the look of a round alone, without its damage
        public static void Visual(Look look, Vector3 from, Vector3 to, float time, GameObject homeOn = null, uint swing = 0u)
        {
            GameObject prefab = Prefab(look);
            if (!prefab) return;
            EffectData data = new EffectData
            {
                origin = from,
                start = to,
                genericFloat = time,
                genericUInt = (uint)look | (swing << 4),
                rotation = (to - from).sqrMagnitude > 0.0001f ? Quaternion.LookRotation(to - from) : Quaternion.identity
            };
            if (homeOn) data.SetNetworkedObjectReference(homeOn);
            EffectManager.SpawnEffect(prefab, data, true);
        }

        // a plain damage type carrying the round's source
        public static DamageTypeCombo TypeOf(DamageSource source)
        {
            DamageTypeCombo combo = new DamageTypeCombo();
            combo.damageType = DamageType.Generic;
            combo.damageTypeExtended = DamageTypeExtended.Generic;
            combo.damageSource = source;
            return combo;
        }

        // one shot into one health, with the hit FX and sound
        public static void Hit(CharacterBody owner, HurtBox target, Shot shot)
        {
            // Both burst hits and direct hits skip dead targets, so `landed` never counts a hit on
            // a corpse.
            if (!owner || !target || !target.healthComponent || !target.healthComponent.alive) return;
            landed++;
            Vector3 at = target.transform.position;
            Vector3 push = at - owner.corePosition;
            DamageInfo info = new DamageInfo
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                damage = shot.damageCoefficient * owner.damage,
                crit = shot.crit,
                procCoefficient = shot.procCoefficient,
                position = at,
                force = push.sqrMagnitude > 0.01f ? push.normalized * 120f : Vector3.zero,
                damageType = TypeOf(shot.source),
                inflictedHurtbox = target
            };
            if (shot.earnsNeedle) DamageAPI.AddModdedDamageType(info, HakuDamage.needle);
            if (shot.marked) DamageAPI.AddModdedDamageType(info, shot.mark);

            target.healthComponent.TakeDamage(info);
            // TakeDamage does not raise the on-hit events, so they are raised here to let items
            // and procs react to the hit.
            GlobalEventManager.instance.OnHitEnemy(info, target.healthComponent.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.healthComponent.gameObject);
            if (shot.burns) Bonds.HakuKizuna.Burn(owner, target.healthComponent);

            if (HakuAssets.hitSparkEffect)
                EffectManager.SpawnEffect(HakuAssets.hitSparkEffect, new EffectData { origin = at, scale = 1f }, true);
            if (HakuAssets.senbonHitSound) EffectManager.SimpleSoundEffect(HakuAssets.senbonHitSound.index, at, true);
        }
    }
}
