/*
 * Registers Haku's combo parts, checks, mirror places and shared shatter effect with the Kizuna
 * bond system, then answers partner signals and server damage with mirror bursts, needle gains,
 * lit mirrors, dome reflections and mirror orbits. Each signal handler walks the partners of the
 * signal's source whose body is "HakuBody", acts on her mirrors or needle stacks, and calls
 * Kizuna.Thread to link the two bodies. Cooldowns live in static dictionaries keyed by body,
 * mirror or body pair, holding the Time.fixedTime of the last action, and every one is cleared
 * when a server stage begins. Init has to run once before any of this, since it subscribes every
 * handler and builds litMirrorEffect. A hook on the damage process also moves part of each hit she
 * takes onto a nearby SasukeShippudenBody partner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HakuMod.Modules;
using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Bonds
{
    // Haku's bonds: her mirrors, needles and chill answer the casts of her
    // partners, and some of her own casts reach back to them.
    internal static class HakuKizuna
    {
        /// <summary>
        /// Seconds between needles that one Haku can gain from OnZabuzaChilledCut, checked against
        /// her stamp in lastNeedle.
        /// </summary>
        private const float needleGap = 1f;
        /// <summary>
        /// Built by CreateLitEffect inside Init; until then it is null, and OnAmaterasu skips
        /// spawning it while it is null.
        /// </summary>
        public static GameObject litMirrorEffect;

        /// <summary>
        /// Compared as a squared distance (6 × 6 = 36) against each mirror's Center.
        /// </summary>
        private const float rasenganReach = 6f;       // mirrors this close to the Rasengan's target burst
        /// <summary>
        /// With FalloffModel.None, every body inside this radius takes the full 3 × source.damage.
        /// </summary>
        private const float mirrorBurstRadius   = 8f;
        private const float mirrorBurstDamage   = 3f;
        /// <summary>
        /// Per-mirror cooldown in seconds, stamped in lastMirrorBurst.
        /// </summary>
        private const float mirrorBurstGap = 4f;

        private const float cloneSourceRange = 30f;   // Naruto's clones must be this close to her

        /// <summary>
        /// Radius and damage multiplier of the Pillars blast; the damage scales with the attacking
        /// body's damage stat.
        /// </summary>
        private const float pillarRadius = 10f;
        private const float pillarDamage = 2.5f;
        /// <summary>
        /// Length in seconds of one ArtWindow; the next wind hit after a window ages past this
        /// replaces it.
        /// </summary>
        private const float artGap       = 2f;
        /// <summary>
        /// Greatest distance from the victim to a Haku for her to gain a needle from that victim.
        /// </summary>
        private const float artNeedleRange = 30f;
        private const int   artNeedlesMost     = 6;       // the most needles one window gives

        /// <summary>
        /// senbonMost caps the needles spent per finisher; senbonDamage is each shot's damage
        /// coefficient; senbonRange and senbonAngle bound the target search.
        /// </summary>
        private const int   senbonMost  = 10;
        private const float senbonDamage = 0.4f;
        private const float senbonRange = 25f;
        private const float senbonAngle = 35f;       // his cast's cone
        /// <summary>
        /// Greatest distance between Haku and the finisher's source for her to take part.
        /// </summary>
        private const float senbonPartnerRange = 40f;

        // A Sasuke partner this close takes a share of every hit she takes.
        private const float shareRange    = 20f;
        /// <summary>
        /// Worked example: a 100-damage hit leaves 70 for her and sends 30 to the partner as
        /// non-lethal damage.
        /// </summary>
        private const float shareFraction = 0.3f;

        private const float litReach   = 6f;  // Amaterasu lights her mirrors this close to its target
        /// <summary>
        /// Also the lifetime of litMirrorEffect's DestroyOnTimer, so the effect and the litUntil
        /// entry end together.
        /// </summary>
        public const float litDuration = 8f;   // the door stays lit after their cast
        /// <summary>
        /// Duration of the burn applied by Burn.
        /// </summary>
        private const float litBurnDuration = 3f;

        /// <summary>
        /// swallowsRange bounds which Six Paths partners get visuals; swallowsLent is the number of
        /// visuals sent to each one.
        /// </summary>
        private const float swallowsRange = 30f;
        private const int   swallowsLent  = 3;

        // The Susanoo's blow near her dome: the dome reflects it, once per gap.
        private const float reflectDamage = 0.15f;
        /// <summary>
        /// Cooldown per Susanoo source, stamped in lastReflect only when a dome actually reflects.
        /// </summary>
        private const float reflectGap    = 0.5f;

        // Chibaku Tensei pulls her nearest mirrors into orbit around its point.
        private const float chibakuRange   = 40f;
        /// <summary>
        /// At most this many mirrors per Haku are pulled by one Chibaku signal.
        /// </summary>
        private const int   chibakuMirrors = 3;
        /// <summary>
        /// Time.fixedTime of each Haku's last needle from a chilled cut.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastNeedle = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Keyed per mirror, so each mirror keeps its own cooldown even when several sit near one
        /// target.
        /// </summary>
        private static readonly Dictionary<IceMirror, float> lastMirrorBurst = new Dictionary<IceMirror, float>();  // their mirrors don't flash on every cast
        /// <summary>
        /// Keyed by the attacking sage body, so the pillar cooldown is shared across all of that
        /// body's victims.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastPillars = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// One counting window: when it started and which health components have already given a
        /// needle in it.
        /// </summary>
        private class ArtWindow { public float start; public readonly HashSet<HealthComponent> reached = new HashSet<HealthComponent>(); }
        /// <summary>
        /// Keyed by the (sage, haku) pair, so each Haku partner counts her own victims for the same
        /// sage.
        /// </summary>
        private static readonly Dictionary<(CharacterBody, CharacterBody), ArtWindow> artNeedles = new Dictionary<(CharacterBody, CharacterBody), ArtWindow>();  // one needle per victim in each window
        /// <summary>
        /// Time.fixedTime at which each mirror stops being lit; expired entries stay until stage
        /// start, and Lit and LitAt compare the time rather than relying on removal.
        /// </summary>
        private static readonly Dictionary<IceMirror, float> litUntil = new Dictionary<IceMirror, float>();
        /// <summary>
        /// Time.fixedTime of the last reflected blow per Susanoo source.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastReflect = new Dictionary<CharacterBody, float>();

        public static void Init()
        {
            // A HakuBody counts as ready for a bond while it holds mirrorBuff; the buff's own null
            // check keeps the predicate false if the buff was never created. The charge effect may
            // be null when its asset is missing.
            KizunaMod.Kizuna.RegisterCharacter("HakuBody",
                body => HakuBuffs.mirrorBuff && body.HasBuff(HakuBuffs.mirrorBuff),
                CreateChargeEffect());
            // The same two steps Part performs, written out for the IceDragon combo.
            KizunaMod.Kizuna.RegisterPart<IceDragonHaku>("IceDragon", "HakuBody");
            Content.AddEntityState(typeof(IceDragonHaku));
            // Each call registers one combo for HakuBody and adds its entity state type to
            // content.
            Part<ThousandReflectionsHaku>("ThousandReflections");
            Part<IceSongHaku>("IceSong");
            Part<MirrorFireballHaku>("MirrorFireball");
            Part<MirrorAmaterasuHaku>("MirrorAmaterasu");
            Part<CrystalRasenganHaku>("CrystalRasengan");
            Part<TruthReflectedHaku>("TruthReflected");
            Part<IceMoonHaku>("IceMoon");
            // Chilled: her own chill buff.
            KizunaMod.Kizuna.RegisterCheck("Haku.Chilled",
                body => HakuBuffs.chillBuff && body.HasBuff(HakuBuffs.chillBuff));
            KizunaMod.Kizuna.On("Zabuza.ChilledCut", OnZabuzaChilledCut);
            // Places her body carries around — her own mirrors.
            KizunaMod.Kizuna.RegisterPlaces("Haku.Mirrors",
                haku => IceMirror.Of(haku.gameObject).Select(mirror => mirror.Center).ToList());
            // Her shatter effect is shared with the partners.
            KizunaMod.Kizuna.Share("Haku.Shatter", HakuAssets.shatterEffect);
            litMirrorEffect = CreateLitEffect();
            KizunaMod.Kizuna.On("NarutoShippuden.Rasengan", OnRasengan);
            KizunaMod.Kizuna.On("SasukeShippuden.Finisher", OnSasukeFinisher);
            KizunaMod.Kizuna.On("SasukeMangekyou.Amaterasu", OnAmaterasu);
            KizunaMod.Kizuna.On("SasukeRinnegan.SusanooBlow", OnSusanooBlow);
            KizunaMod.Kizuna.On("SasukeRinnegan.Chibaku", OnChibaku);
            // OnServerDamageDealt handles wind hits from NarutoSageBody partners; the hook below
            // runs before the damage lands on her.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            On.RoR2.HealthComponent.TakeDamageProcess += ShareWithSasuke;
            // Clearing every dictionary at stage start keeps bodies and mirrors from the last
            // stage, along with their stamps, out of the next one.
            Stage.onServerStageBegin += _ =>
            {
                lastNeedle.Clear(); lastMirrorBurst.Clear(); litUntil.Clear(); lastPillars.Clear();
                artNeedles.Clear(); lastReflect.Clear();
            };
        }

        /// <summary>
        /// Registers combo part T for HakuBody and adds its entity state type so the state can be
        /// used.
        /// </summary>
        private static void Part<T>(string combo) where T : KizunaPart, new()
        {
            KizunaMod.Kizuna.RegisterPart<T>(combo, "HakuBody");
            Content.AddEntityState(typeof(T));
        }

        /// <summary>
        /// Clones mirrorRiseEffect into an effect that attaches to the referenced transform;
        /// returns null when the asset is absent, and Init passes that null on to
        /// RegisterCharacter.
        /// </summary>
        private static GameObject CreateChargeEffect()
        {
            if (!HakuAssets.mirrorRiseEffect) return null;
            GameObject effect = PrefabAPI.InstantiateClone(HakuAssets.mirrorRiseEffect, "KizunaChargeHaku", false);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            // It parents to the referenced transform but is not moved onto that transform's
            // position.
            component.parentToReferencedTransform = true;
            component.positionAtReferencedTransform = false;
            component.applyScale = false;
            // applyScale is false, so EffectData.scale is ignored and this fixed 1.2 scale is what
            // shows.
            effect.transform.localScale = Vector3.one * 1.2f;
            DestroyOnTimer timer = effect.GetComponent<DestroyOnTimer>();
            // The duration is set only when the cloned asset carries a DestroyOnTimer.
            if (timer) timer.duration = 1.4f;
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }

        // Zabuza's chilled cut: one ice needle for her at most every second.
        private static void OnZabuzaChilledCut(KizunaMod.Kizuna.Signal signal)
        {
            foreach (CharacterBody haku in KizunaMod.Kizuna.Partners(signal.source, "HakuBody"))
            {
                // Worked example: a needle at 10.0 blocks a signal at 10.6, while one at 11.0
                // passes, because 11.0 − 10.0 = 1.0 is not below needleGap.
                if (lastNeedle.TryGetValue(haku, out float at) && Time.fixedTime - at < needleGap) continue;  // his combo's debounce
                // The stamp is taken before the needle is added, so this call starts the next
                // one-second gap.
                lastNeedle[haku] = Time.fixedTime;
                IceNeedles.Add(haku, 1);
                // The needle is granted either way; the flying visual needs a target body to start
                // from.
                if (signal.other)
                    HakuShots.Visual(HakuShots.Look.IceNeedle, signal.other.corePosition, haku.corePosition, 0.35f, haku.gameObject);
                KizunaMod.Kizuna.Thread(signal.source, haku);
            }
        }

        // Naruto's Rasengan bursts each of her mirrors near its target, at most
        // once per gap per mirror, chilling what the burst hits.
        private static void OnRasengan(KizunaMod.Kizuna.Signal signal)
        {
            CharacterBody source = signal.source;
            // Both the caster and the struck body are needed, because mirrors are measured against
            // the target's core position.
            if (!source || !signal.other) return;
            Vector3 point = signal.other.corePosition;
            float now = Time.fixedTime;
            foreach (CharacterBody haku in KizunaMod.Kizuna.Partners(source, "HakuBody"))
            {
                foreach (IceMirror mirror in IceMirror.Of(haku.gameObject))
                {
                    // Squared distances avoid a square root: a mirror 5 units away gives 25 ≤ 36
                    // and bursts, while one 7 units away gives 49 and is skipped.
                    if ((mirror.Center - point).sqrMagnitude > rasenganReach * rasenganReach) continue;
                    // A mirror that burst less than four seconds ago is skipped, though the other
                    // mirrors in reach may still burst.
                    if (lastMirrorBurst.TryGetValue(mirror, out float at) && now - at < mirrorBurstGap) continue;
                    lastMirrorBurst[mirror] = now;
                    // The blast belongs to the caster, so damage credit, team filtering and crit
                    // roll all come from the Rasengan's source, not from Haku.
                    BlastAttack blast = new BlastAttack
                    {
                        attacker = source.gameObject,
                        inflictor = source.gameObject,
                        teamIndex = Targets.TeamOf(source),
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                        position = mirror.Center,
                        radius = mirrorBurstRadius,
                        falloffModel = BlastAttack.FalloffModel.None,
                        baseDamage = mirrorBurstDamage * source.damage,
                        baseForce = 500f,
                        bonusForce = Vector3.up * 300f,
                        crit = source.RollCrit(),
                        damageType = DamageTypeCombo.Generic,
                        procCoefficient = 1f,
                    };
                    // Fire returns the bodies hit, and Chill then applies the chill buff to each
                    // living one.
                    Chill(blast.Fire());
                    if (HakuAssets.shatterEffect)
                        EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData { origin = mirror.Center, scale = 3.6f }, true);
                    if (HakuAssets.rippleEffect)
                        EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                        {
                            origin = mirror.Center,
                            rotation = mirror.transform.rotation,
                            scale = 1.5f,
                        }, true);
                    ShakeEmitter.CreateSimpleShakeEmitter(mirror.Center,
                        new Wave { amplitude = 2f, frequency = 25f, cycleOffset = 0f },
                        0.25f, 25f, true);
                    // Called once per bursting mirror, so several mirrors give several thread
                    // calls.
                    KizunaMod.Kizuna.Thread(haku, source);
                }
            }
        }

        // Chills every living body a blast hit.
        private static void Chill(BlastAttack.Result result)
        {
            // Nothing to do without a hit list or when the chill buff was never created.
            if (result.hitPoints == null || !HakuBuffs.chillBuff) return;
            foreach (BlastAttack.HitPoint hit in result.hitPoints)
            {
                // The hit's body is reached through its hurt box's health component; a missing
                // link gives null and the hit is skipped.
                CharacterBody body = hit.hurtBox && hit.hurtBox.healthComponent ? hit.hurtBox.healthComponent.body : null;
                // Only living bodies get the 1.5-second chill.
                if (body && body.healthComponent.alive) body.AddTimedBuff(HakuBuffs.chillBuff, 1.5f);
            }
        }

        // Where partner casts can start from for her: the living clones of her
        // Naruto partners near her, and the orb held at her mirror stops.
        public static List<Vector3> PartnerSources(CharacterBody haku)
        {
            List<Vector3> sources = new List<Vector3>();
            // A null Haku gets an empty list rather than an error.
            if (!haku) return sources;
            List<CharacterBody> narutos = KizunaMod.Kizuna.Partners(haku, "NarutoShippudenBody");
            if (narutos.Count > 0)
            {
                // Every body in the scene is scanned, and the conditions below filter it down to
                // qualifying clones.
                foreach (CharacterBody clone in CharacterBody.readOnlyInstancesList)
                {
                    // A body counts as a clone only while alive and passing the
                    // "NarutoShippuden.Clone" check.
                    if (!clone || !clone.healthComponent || !clone.healthComponent.alive ||
                        !KizunaMod.Kizuna.Check("NarutoShippuden.Clone", clone)) continue;
                    // Squared-distance test: a clone within 30 units passes.
                    if ((clone.corePosition - haku.corePosition).sqrMagnitude > cloneSourceRange * cloneSourceRange) continue;
                    // A clone's Naruto is found through its master's minion owner; a clone with no
                    // master or owner is skipped.
                    CharacterMaster owner = clone.master && clone.master.minionOwnership ? clone.master.minionOwnership.ownerMaster : null;
                    CharacterBody naruto = owner ? owner.GetBody() : null;
                    // Clones whose owner is not one of her partners are ignored, even if close by.
                    if (naruto && narutos.Contains(naruto))
                    {
                        // Each source sits 0.3 units above the clone's core.
                        sources.Add(clone.corePosition + Vector3.up * 0.3f);
                        KizunaMod.Kizuna.Thread(naruto, haku);
                    }
                }
            }
            // The orb held at her mirror stops is added last, after any clones, and its holder is
            // threaded to her.
            if (MirrorStops.Orb(haku, out Vector3 orb, out CharacterBody holder))
            {
                sources.Add(orb);
                KizunaMod.Kizuna.Thread(holder, haku);
            }
            return sources;
        }

        // Sasuke's finisher: she spends up to ten of her needles as shots from
        // his position into his aim cone; with nothing in the cone they are
        // only visuals.
        private static void OnSasukeFinisher(KizunaMod.Kizuna.Signal signal)
        {
            CharacterBody source = signal.source;
            if (!source) return;
            foreach (CharacterBody haku in KizunaMod.Kizuna.Partners(source, "HakuBody"))
            {
                // The shot count is her needle count capped at ten: 14 needles give 10 shots, 3
                // give 3.
                int shards = Mathf.Min(IceNeedles.Count(haku), senbonMost);
                // No needles, or a Haku more than 40 units from him, means she sits this finisher
                // out.
                if (shards <= 0 || (haku.corePosition - source.corePosition).sqrMagnitude > senbonPartnerRange * senbonPartnerRange) continue;
                // Needles are spent before any target search, so they are used up even when the
                // cone proves empty.
                for (int spent = 0; spent < shards; spent++) haku.RemoveOldestTimedBuff(HakuBuffs.needleBuff);
                // Without an input bank the body's forward direction stands in for the aim.
                Vector3 aim = source.inputBank ? source.inputBank.aimDirection : source.transform.forward;
                // Searches enemies of his team within 25 units and 35° of his aim, in line of
                // sight, sorted by angle from the aim.
                var search = new BullseyeSearch
                {
                    teamMaskFilter = TeamMask.GetEnemyTeams(Targets.TeamOf(source)),
                    filterByLoS = true,
                    searchOrigin = source.corePosition,
                    searchDirection = aim,
                    sortMode = BullseyeSearch.SortMode.Angle,
                    maxDistanceFilter = senbonRange,
                    maxAngleFilter = senbonAngle,
                };
                search.RefreshCandidates();
                // Keeps the source's own body out of the results.
                search.FilterOutGameObject(source.gameObject);
                var seen = new HashSet<HealthComponent>();
                // The seen set keeps one hurt box per health component, so a body with many hurt
                // boxes counts as a single victim.
                List<HurtBox> victims = search.GetResults().Where(h => h && h.healthComponent && h.healthComponent.alive && seen.Add(h.healthComponent)).ToList();
                GameObject effect = KizunaMod.Kizuna.Shared("SasukeShippuden.Bolt");
                Quaternion facing = Quaternion.LookRotation(aim);
                for (int i = 0; i < shards; i++)
                {
                    // Muzzles spread sideways by 0.25 per shot around the middle; with 5 shots the
                    // offsets are −0.5, −0.25, 0, 0.25 and 0.5, set 0.3 up and 0.6 ahead in his
                    // aim frame.
                    Vector3 muzzle = source.corePosition + facing * new Vector3((i - (shards - 1) * 0.5f) * 0.25f, 0.3f, 0.6f);
                    if (victims.Count == 0)
                    {
                        // nothing in the cone: the shards still fly as a visual, without damage.
                        Vector3 far = muzzle + Quaternion.AngleAxis((i - (shards - 1) * 0.5f) * 6f, Vector3.up) * aim * senbonRange;
                        HakuShots.Visual(HakuShots.Look.IceNeedle, muzzle, far, 0.3f);
                        continue;
                    }
                    // Shots cycle through the victims: 10 shots over 3 victims give the first 4
                    // and the others 3 each.
                    var victim = victims[i % victims.Count];
                    HakuShots.Fire(source, muzzle, victim, HakuShots.Look.IceNeedle,
                        new HakuShots.Shot
                        {
                            damageCoefficient = senbonDamage,
                            crit = source.RollCrit(),
                            procCoefficient = 0.3f,
                            source = DamageSource.Primary,
                        }, 0.03f * i);
                    // The bolt effect is spawned only for the first four shots.
                    if (effect && i < 4)
                        EffectManager.SpawnEffect(effect, new EffectData
                        {
                            origin = victim.transform.position,
                            start = muzzle,
                            scale = 0.6f,
                        }, true);
                }
                KizunaMod.Kizuna.Thread(haku, source);
                // Only the first qualifying Haku answers a given finisher.
                break;
            }
        }

        // Sage's wind hits: a chilled victim raises pillars, once per gap, and
        // each partner near the victim gains a needle per victim in a window.
        private static void OnServerDamageDealt(DamageReport report)
        {
            // Runs only on the server and needs a report with damage info, a victim body and an
            // attacker body.
            if (!NetworkServer.active || (report?.damageInfo) == null ||
                !report.victimBody || !report.attackerBody) return;
            DamageInfo info = report.damageInfo;
            CharacterBody sage = report.attackerBody;
            // Only non-DoT hits across teams that carry the wind mark and come from a
            // NarutoSageBody count.
            if ((info.damageType.damageType & DamageType.DoT) == 0 &&
                report.attackerTeamIndex != report.victimTeamIndex &&
                KizunaMod.KizunaMarks.Has(info, KizunaMod.KizunaMarks.wind) &&
                KizunaMod.Kizuna.Is(sage, "NarutoSageBody"))
            {
                List<CharacterBody> hakus = KizunaMod.Kizuna.Partners(sage, "HakuBody");
                // Neither pillars nor needles happen unless the sage has a Haku partner.
                if (hakus.Count == 0) return;
                CharacterBody victimBody = report.victimBody;
                // Pillars rise only under a chilled victim, and at most once every two seconds per
                // sage.
                if (HakuBuffs.chillBuff && victimBody.HasBuff(HakuBuffs.chillBuff) &&
                        (!lastPillars.TryGetValue(sage, out float pillarAt) || Time.fixedTime - pillarAt >= 2f))
                {
                    lastPillars[sage] = Time.fixedTime;
                    Pillars(sage, victimBody.footPosition);
                    // Only the first Haku in the partner list is threaded for the pillars.
                    KizunaMod.Kizuna.Thread(hakus[0], sage);
                }
                foreach (CharacterBody haku in hakus)
                {
                    if ((victimBody.corePosition - haku.corePosition).sqrMagnitude > artNeedleRange * artNeedleRange) continue;
                    // a new window every artGap seconds lets the same victims give needles again.
                    if (!artNeedles.TryGetValue((sage, haku), out ArtWindow window) || Time.fixedTime - window.start > artGap)
                    { window = new ArtWindow { start = Time.fixedTime }; artNeedles[(sage, haku)] = window; }
                    // The cap is tested before Add, so a seventh victim is never recorded, and a
                    // victim already in the window gives nothing.
                    if (window.reached.Count >= artNeedlesMost || !window.reached.Add(victimBody.healthComponent)) continue;
                    IceNeedles.Add(haku, 1);
                    HakuShots.Visual(HakuShots.Look.IceNeedle, victimBody.corePosition, haku.corePosition, 0.35f, haku.gameObject);
                    KizunaMod.Kizuna.Thread(sage, haku);
                }
            }
        }

        // A chilling blast at the victim's feet, with rising effects in a ring around it.
        private static void Pillars(CharacterBody sage, Vector3 point)
        {
            // The blast center comes from Targets.Ground applied to the victim's feet, with 6 as
            // its second argument.
            Vector3 center = Targets.Ground(point, 6f);
            // The sage owns the blast, which is fired one unit above the center and then chills
            // whatever it hit.
            Chill(new BlastAttack
            {
                attacker = sage.gameObject,
                inflictor = sage.gameObject,
                teamIndex = Targets.TeamOf(sage),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = center + Vector3.up,
                radius = pillarRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = pillarDamage * sage.damage,
                baseForce = 300.0f,
                bonusForce = Vector3.up * 1800f,
                crit = sage.RollCrit(),
                damageType = DamageTypeCombo.Generic,
                procCoefficient = 1f,
            }.Fire());
            // Nine passes: i from 0 to 7 places ring spots 6 units out at 45° steps, and i = 8 is
            // the center itself.
            for (int i = 0; i <= 8; i++)
            {
                Vector3 spot = i == 8 ? center
                    : Targets.Ground(center + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 6f, 6f);
                if (HakuAssets.mirrorRiseEffect)
                    EffectManager.SpawnEffect(HakuAssets.mirrorRiseEffect, new EffectData { origin = spot, scale = 2.0f }, true);
                // Shatters appear at even i only: ring spots 0, 2, 4 and 6 use the quiet variant
                // when it exists, and the center always uses the full shatter.
                if (HakuAssets.shatterEffect && (i % 2 == 0))
                    EffectManager.SpawnEffect(i == 8 || !HakuAssets.shatterQuietEffect ? HakuAssets.shatterEffect : HakuAssets.shatterQuietEffect,
                        new EffectData { origin = spot + Vector3.up * 1.2f, scale = 2.0f }, true);
            }
            ShakeEmitter.CreateSimpleShakeEmitter(center, new Wave
            {
                amplitude = 3f,
                frequency = 22f,
                cycleOffset = 0f,
            }, 0.35f, 35f, true);
        }

        // A share of the damage she takes goes to the nearest Sasuke partner.
        private static void ShareWithSasuke(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The try covers only the sharing step; orig runs after it in every case, so a failure
            // there never stops her from taking the hit.
            try
            {
                // Only positive, unrejected hits on a living Haku, from an attacker other than
                // herself, are shared, and never while she holds HiddenInvincibility or Immune.
                if (NetworkServer.active && self && self.alive && damageInfo != null && !damageInfo.rejected &&
                    damageInfo.damage > 0f && damageInfo.attacker && HakuSurvivor.IsHaku(self.body) &&
                    damageInfo.attacker != self.gameObject &&
                    !self.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && !self.body.HasBuff(RoR2Content.Buffs.Immune))
                {
                    // The nearest SasukeShippudenBody partner within 20 units takes the share;
                    // null means no sharing.
                    CharacterBody sasuke = NearestPartner(self.body, "SasukeShippudenBody", shareRange);
                    if (sasuke && sasuke.healthComponent)
                    {
                        float shared = damageInfo.damage * shareFraction;
                        // Her hit is reduced in place, so orig below applies only the remaining
                        // 70%.
                        damageInfo.damage -= shared;
                        // The share lands as non-lethal, non-crit damage with no proc or force,
                        // credited to the original attacker.
                        sasuke.healthComponent.TakeDamage(new DamageInfo
                        {
                            attacker = damageInfo.attacker,
                            inflictor = damageInfo.inflictor,
                            damage = shared,
                            crit = false,
                            procCoefficient = 0f,
                            position = sasuke.corePosition,
                            force = Vector3.zero,
                            damageType = new DamageTypeCombo(DamageType.NonLethal, DamageTypeExtended.Generic, DamageSource.NoneSpecified),
                            damageColorIndex = DamageColorIndex.Default,
                        });
                        KizunaMod.Kizuna.Thread(sasuke, self.body);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Haku's bond with Sasuke: " + e);
            }
            orig(self, damageInfo);
        }

        /// <summary>
        /// best starts at range squared, so only partners within range can win; with &lt;, a later
        /// partner at an equal distance replaces an earlier one. Returns null when none qualify.
        /// </summary>
        private static CharacterBody NearestPartner(CharacterBody haku, string character, float range)
        {
            CharacterBody nearest = null;
            float best = range * range;
            foreach (CharacterBody partner in KizunaMod.Kizuna.Partners(haku, character))
            {
                float distance = (partner.corePosition - haku.corePosition).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    nearest = partner;
                }
            }
            return nearest;
        }

        // The effect that rides a lit mirror.
        private static GameObject CreateLitEffect()
        {
            // An empty object is cloned into a prefab, and the temporary source is destroyed once
            // the clone exists.
            GameObject source = new GameObject("HakuLitMirrorSource");
            GameObject effect = PrefabAPI.InstantiateClone(source, "HakuLitMirror", false);
            UnityEngine.Object.Destroy(source);
            EffectComponent component = effect.AddComponent<EffectComponent>();
            component.parentToReferencedTransform = true;
            // Positioned at and parented to the rootObject given in EffectData, so it follows the
            // lit mirror.
            component.positionAtReferencedTransform = true;
            component.applyScale = false;
            effect.AddComponent<VFXAttributes>().DoNotPool = true;
            // Lasts exactly litDuration, matching the litUntil window.
            effect.AddComponent<DestroyOnTimer>().duration = litDuration;
            effect.AddComponent<LitMirrorLook>();
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }

        // Amaterasu lights her mirrors near its target for a while.
        private static void OnAmaterasu(KizunaMod.Kizuna.Signal signal)
        {
            CharacterBody source = signal.source;
            if (!source) return;
            // Mirrors are measured from the target's core when there is one, otherwise from the
            // signal's point.
            Vector3 point = signal.other ? signal.other.corePosition : signal.point;
            float now = Time.fixedTime;
            foreach (CharacterBody haku in KizunaMod.Kizuna.Partners(source, "HakuBody"))
            {
                bool lit = false;
                foreach (IceMirror mirror in IceMirror.Of(haku.gameObject))
                {
                    if ((mirror.Center - point).sqrMagnitude > litReach * litReach) continue;
                    // An already-lit mirror is skipped so its timer is not pushed later and no
                    // second effect spawns.
                    if (Lit(mirror)) continue;  // already holding their fire
                    litUntil[mirror] = now + litDuration;
                    lit = true;
                    if (litMirrorEffect)
                        EffectManager.SpawnEffect(litMirrorEffect, new EffectData
                        {
                            origin = mirror.transform.position,
                            rootObject = mirror.gameObject,
                        }, true);
                }
                // One thread call per Haku, made only if at least one of her mirrors was newly
                // lit.
                if (lit) KizunaMod.Kizuna.Thread(source, haku);
            }
        }

        // Whether this door is holding their fire.
        private static bool Lit(IceMirror mirror)
        {
            // False for a missing or destroyed mirror, for a mirror without an entry, and once its
            // time has passed.
            return mirror && litUntil.TryGetValue(mirror, out float until) && Time.fixedTime < until;
        }

        // Whether a lit mirror sits within a unit of a point.
        public static bool LitAt(Vector3 from)
        {
            // Returns at once when no mirror has ever been lit this stage.
            if (litUntil.Count == 0) return false;
            foreach (var entry in litUntil)
                if (entry.Key && Time.fixedTime < entry.Value && (entry.Key.Center - from).sqrMagnitude < 1f) return true;
            return false;
        }

        // A burn on the victim, inflicted by her.
        public static void Burn(CharacterBody haku, HealthComponent victim)
        {
            if (!haku || !victim || !victim.alive) return;
            // A burn DoT at multiplier 1 that lasts litBurnDuration, credited to Haku.
            InflictDotInfo dot = new InflictDotInfo
            {
                attackerObject = haku.gameObject,
                victimObject = victim.gameObject,
                dotIndex = DotController.DotIndex.Burn,
                damageMultiplier = 1f,
                duration = litBurnDuration,
            };
            DotController.InflictDot(ref dot);
        }

        // Her swallows cast: visuals toward each Six Paths partner near her, then the signal.
        public static void SwallowsCast(CharacterBody haku)
        {
            // Server only; a null Haku does nothing.
            if (!NetworkServer.active || !haku) return;
            foreach (CharacterBody sage in KizunaMod.Kizuna.Partners(haku, "NarutoSixPathsBody"))
            {
                if ((sage.corePosition - haku.corePosition).sqrMagnitude > swallowsRange * swallowsRange) continue;
                // Each partner in range gets three swallow visuals, each one passed its index.
                for (int i = 0; i < swallowsLent; i++)
                    HakuShots.Visual(HakuShots.Look.Swallow, haku.corePosition + Vector3.up * 0.5f, sage.corePosition, 0.6f, sage.gameObject, (uint)i);
            }
            // The signal is raised whether or not any partner received visuals.
            KizunaMod.Kizuna.Raise("Haku.Swallows", haku, haku.corePosition);
        }

        // Susanoo's blow reaching HER dome: the dome gives the blow back.
        private static void OnSusanooBlow(KizunaMod.Kizuna.Signal signal)
        {
            CharacterBody source = signal.source;
            // The cooldown is per source and is checked before any partner, so a blow inside the
            // gap is dropped entirely.
            if (!source || (lastReflect.TryGetValue(source, out float at) && Time.fixedTime - at < reflectGap)) return;
            foreach (CharacterBody haku in KizunaMod.Kizuna.Partners(source, "HakuBody"))
            {
                MirrorDome dome = MirrorDome.Of(haku.gameObject);
                // A dome answers only when it lies within 16 units of the blow's point.
                if (dome && (dome.transform.position - signal.point).sqrMagnitude <= 16 * 16)
                {
                    // The stamp is set only when a dome reflects, so blows with no dome nearby do
                    // not start the cooldown.
                    lastReflect[source] = Time.fixedTime;
                    dome.ReflectFor(source, reflectDamage);
                    KizunaMod.Kizuna.Thread(haku, source);
                    // At most one dome reflects a given blow.
                    break;
                }
            }
        }

        // Chibaku Tensei draws up to three of her nearest mirrors not yet
        // orbiting into orbit around its point.
        private static void OnChibaku(KizunaMod.Kizuna.Signal signal)
        {
            CharacterBody source = signal.source;
            if (!source) return;
            Vector3 core = signal.point;
            foreach (CharacterBody haku in KizunaMod.Kizuna.Partners(source, "HakuBody"))
            {
                // Her mirrors not already orbiting and within 40 units, sorted nearest first, with
                // at most three taken.
                List<IceMirror> mine = IceMirror.Of(haku.gameObject)
                    .Where(mirror => mirror.GetComponent<MirrorOrbit>() == null &&
                                     (mirror.Center - core).sqrMagnitude <= chibakuRange * chibakuRange)
                    .OrderBy(mirror => (mirror.Center - core).sqrMagnitude)
                    .Take(chibakuMirrors)
                    .ToList();
                if (mine.Count == 0) continue;
                // Each mirror gets its rank in that order and the group size, and orbits the
                // signal's point.
                for (int s = 0; s < mine.Count; s++) MirrorOrbit.Begin(mine[s], haku, core, s, mine.Count);
                // Threaded once per Haku who gave at least one mirror.
                KizunaMod.Kizuna.Thread(source, haku);
            }
        }
    }
}
