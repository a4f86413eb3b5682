using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    // A circle of mirrors around the dome's middle that holds the owner's
    // enemies inside it until it runs out or its owner dies.
    // Twelve mirrors stand on the floor and two rings above lean inward,
    // like the petals of an open flower.
    [RequireComponent(typeof(ProjectileController))]
    public class MirrorDome : MonoBehaviour, IInteractable
    {
        // How long the next dome lasts. Read once at Awake, then reset.
        public static float pendingDuration = 8f;

        // A flat bonus for the next dome's returns, read once at Awake the
        // same way as its duration, so a dome drawn earlier is not
        // retroactively stronger.
        public static float pendingBonus;

        // Every dome in the world.
        public static readonly List<MirrorDome> all = new List<MirrorDome>();

        // Mirror count and lean in degrees per ring; leaning rings are
        // turned half a step so they sit between the mirrors below.
        private static readonly (int count, float lean)[] rings =
        {
            (12, 0f),
            (8, 34f),
            (4, 64f)
        };

        public GameObject Owner
        {
            get
            {
                return controller ? controller.owner : null;
            }
        }

        // What the dome's returns are multiplied by: 1, plus the bonus it
        // was drawn with.
        public float Bonus
        {
            get { return 1f + bonus; }
        }

        // Past its time or its owner gone.
        public bool Ended
        {
            get { return ended; }
        }

        public struct Slot
        {
            public Vector3 foot;
            public Quaternion rotation;
            public Vector3 center;
            public Vector3 normal;
            public Vector3 up;
        }

        private ProjectileController controller;
        public Slot[] slots;
        private Vector2 half;
        private GameObject floor;
        private readonly List<GameObject> looks = new List<GameObject>();
        private float age;
        private float duration;
        private float bonus;
        private bool ended;
        private readonly HashSet<CharacterBody> held = new HashSet<CharacterBody>();
        private float chillTimer;
        private float lastFlash = -1f;
        private bool marked;

        const float flashGap = 0.2f;

        // Returns another attacker's hit through every mirror, credited to
        // that attacker.
        public void ReflectFor(CharacterBody attacker, float damageCoefficient)
        {
            if (!NetworkServer.active || ended || !attacker)
            {
                return;
            }
            CharacterBody haku = Owner ? Owner.GetComponent<CharacterBody>() : null;
            if (haku)
            {
                Flash(haku);
            }
            for (int m = 0; m < slots.Length; m++)
            {
                HurtBox target = HeldNear(slots[m].center);
                // Every needle aims at the held body nearest its mirror, so if no one is held for
                // one mirror there is no one for any of them, and the whole return stops.
                if (!target)
                {
                    return;
                }
                // Needles go out 0.01 seconds apart, so with twenty-four mirrors the last one
                // leaves 0.23 seconds after the first.
                HakuShots.Fire(attacker, slots[m].center, target, HakuShots.Look.IceNeedle, new HakuShots.Shot
                {
                    damageCoefficient = damageCoefficient * Bonus,
                    crit = attacker.RollCrit(),
                    procCoefficient = 0.25f,
                    source = DamageSource.Special
                }, 0.01f * m, -1f, 0u);
            }
        }

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            all.Add(this);
            // The pending values are consumed here and reset to 8 seconds and no bonus, so a dome
            // spawned without setting them first gets the defaults and never the last dome's
            // values.
            duration = pendingDuration;
            bonus = pendingBonus;
            pendingDuration = 8f;
            pendingBonus = 0f;
            // Slots are fixed at spawn; moving the projectile afterwards does not move where the
            // mirrors act.
            slots = Layout(transform.position, transform.rotation);
        }

        private void OnDestroy()
        {
            all.Remove(this);
            if (floor)
            {
                Destroy(floor);
            }
        }

        // Mirror placements in world space around a middle point.
        public static Slot[] Layout(Vector3 middle, Quaternion facing)
        {
            // Twelve mirrors on the floor, eight in the first leaning ring and four in the top
            // one, so every dome has twenty-four slots and every slot loop below runs twenty-four
            // times.
            List<Slot> made = new List<Slot>();
            float foot = 3.74f;
            foreach (var (count, lean) in rings)
            {
                // The eight-mirror ring is turned 22.5 degrees and the four-mirror ring 45
                // degrees; the floor ring stays at zero so its first mirror faces straight along
                // the dome's facing.
                float offset = lean > 0f ? 180f / count : 0f;
                for (int i = 0; i < count; i++)
                {
                    float turn = offset + 360f * i / count;
                    Vector3 around = facing * (Quaternion.Euler(0f, turn, 0f) * Vector3.forward);
                    // Tipping the outward direction about the horizontal tangent raises it by the
                    // lean, so leaning mirrors sit higher on the same sixteen-unit radius and face
                    // down toward the middle.
                    Vector3 outward = Quaternion.AngleAxis(lean, Vector3.Cross(around, Vector3.up)) * around;
                    Vector3 normal = -outward;
                    // Up runs along the mirror's face, perpendicular to its
                    // normal; mirrors on the floor stand straight up.
                    Vector3 up = Vector3.Cross(Vector3.Cross(normal, Vector3.up), normal).normalized;
                    // The double cross product can come out pointing down, so it is flipped to
                    // keep every mirror's top facing the sky.
                    if (up.y < 0f)
                    {
                        up = -up;
                    }
                    if (lean <= 0f)
                    {
                        up = Vector3.up;
                    }
                    Quaternion rotation = Quaternion.LookRotation(normal, up);
                    Vector3 center = middle + outward * 16f;
                    // Floor mirrors are lifted so their middle sits one foot height above the
                    // dome's middle, which puts their base at the same height as that middle.
                    if (lean <= 0f)
                    {
                        center.y = middle.y + foot;
                    }
                    // The base sits one foot length below the middle along the mirror's own up,
                    // and the mirror look is spawned from there.
                    Vector3 at = center - up * foot;
                    made.Add(new Slot { foot = at, rotation = rotation, center = center, normal = normal, up = up });
                }
            }
            return made.ToArray();
        }

        private void Start()
        {
            for (int i = 0; i < slots.Length; i++)
            {
                if (!HakuAssets.mirrorPrefab)
                {
                    break;
                }
                // The mirror looks are parented to the dome, so they go away with it when End
                // destroys it.
                GameObject look = Instantiate(HakuAssets.mirrorPrefab, slots[i].foot, slots[i].rotation, transform);
                look.transform.localScale = Vector3.one * 2.2f;
                ScaleIn animation = look.AddComponent<ScaleIn>();
                animation.duration = 0.3f;
                animation.startScale = 0.02f;
                // Each mirror starts growing 0.02 seconds after the one before, so the twenty-four
                // of them come up in a sweep lasting about 0.46 seconds before the last finishes
                // scaling.
                animation.delay = 0.02f * i;

                if (i == 0)
                {
                    // The first mirror's face size is measured once and used for the whole ring,
                    // since every mirror shares the same prefab and scale.
                    half = IceMirror.HalfSize(look.transform, 1f) * 2.2f;
                }

                // The trigger sits on the pickups layer and its locator points to the dome, so an
                // interactor that touches any mirror finds this dome as the thing to use.
                GameObject interact = new GameObject("Interact") { layer = LayerIndex.pickups.intVal };
                interact.transform.SetParent(transform, false);
                interact.transform.position = slots[i].center;
                SphereCollider trigger = interact.AddComponent<SphereCollider>();
                trigger.isTrigger = true;
                trigger.radius = 2.6f;
                interact.AddComponent<EntityLocator>().entity = gameObject;

                looks.Add(look);
            }
            // Without a mirror prefab nothing is measured, so a fixed face size, scaled the same
            // way, keeps aiming at mirrors working.
            if (half == Vector2.zero)
            {
                half = new Vector2(0.7f, 1.15f) * 2.2f;
            }
            if (HakuAssets.domeFloorPrefab)
            {
                // The floor is not parented to the dome, so it is destroyed in OnDestroy.
                floor = Instantiate(HakuAssets.domeFloorPrefab, transform.position, Quaternion.identity);
                floor.transform.localScale = Vector3.one * 16f;
            }
            if (HakuAssets.mistEffect)
            {
                EffectManager.SpawnEffect(HakuAssets.mistEffect, new EffectData
                {
                    origin = transform.position,
                    scale = 14.4f,
                    genericFloat = 2f
                }, false);
            }
            Util.PlaySound(HakuSounds.awake, gameObject);
            Util.PlaySound(HakuSounds.ice, gameObject);

            // Bodies already standing inside when the dome is drawn are
            // held from the first moment.
            if (NetworkServer.active)
            {
                foreach (CharacterBody body in Inside())
                {
                    held.Add(body);
                }
            }
        }

        // Living bodies within the circle that are not on the owner's team.
        private IEnumerable<CharacterBody> Inside()
        {
            GameObject owner = Owner;
            CharacterBody ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            TeamIndex team = Targets.TeamOf(ownerBody);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || body == ownerBody)
                {
                    continue;
                }
                if (body.teamComponent && body.teamComponent.teamIndex == team)
                {
                    continue;
                }
                // 256 is sixteen squared, so a body counts as inside within sixteen units of the
                // middle, the same radius the mirrors stand on.
                if ((body.corePosition - transform.position).sqrMagnitude > 256f)
                {
                    continue;
                }
                yield return body;
            }
        }

        // Once the mirrors exist they are greyed, once and locally, on every
        // client but the owner's.
        private void Update()
        {
            // Grey marking waits until the mirrors exist and the owner has resolved, and then
            // never runs again for this dome, whether or not it greyed anything.
            if (marked || looks.Count == 0 || !Owner)
            {
                return;
            }
            marked = true;
            if (IceMirror.IsLocal(Owner))
            {
                return;
            }
            foreach (GameObject look in looks)
            {
                IceMirror.Grey(look);
            }
        }

        private void FixedUpdate()
        {
            // Age advances on every machine, but only the server acts on it below.
            age += Time.fixedDeltaTime;

            if (!NetworkServer.active || ended)
            {
                return;
            }

            HealthComponent owner = Owner ? Owner.GetComponent<HealthComponent>() : null;
            // The dome ends once its owner dies or is gone, or its time runs out, whichever comes
            // first.
            if (!owner || !owner.alive || age >= duration)
            {
                End();
                return;
            }

            foreach (CharacterBody body in Inside())
            {
                held.Add(body);
            }
            // Held bodies stay held after they leave the circle; only death or destruction lets
            // them go.
            held.RemoveWhere(body => !body || !body.healthComponent || !body.healthComponent.alive);

            chillTimer -= Time.fixedDeltaTime;
            bool chillNow = chillTimer <= 0f;
            if (chillNow)
            {
                // Chill is applied every half second and lasts 1.5 seconds, so a held body never
                // loses it between pulses.
                chillTimer = 0.5f;
            }

            foreach (CharacterBody body in held)
            {
                Keep(body);
                if (chillNow && HakuBuffs.chillBuff)
                {
                    body.AddTimedBuff(HakuBuffs.chillBuff, 1.5f);
                }
            }
        }

        // Holds a body inside: past the wall it is pushed back in, and well
        // past it it is teleported back inside.
        private void Keep(CharacterBody body)
        {
            Vector3 middle = transform.position;
            Vector3 from = body.corePosition - middle;
            // Bodies up to 14.5 units out are left alone; from there to 17 they are pushed back,
            // and beyond 17 they are teleported back in.
            float limit = 14.5f;
            if (from.magnitude <= limit)
            {
                return;
            }
            Vector3 inward = (-from).normalized;

            if (from.magnitude > 17f)
            {
                // The teleport lands fourteen units from the middle, half a unit inside the limit,
                // and takes off the height from core to feet so the body is placed standing rather
                // than with its core at that spot.
                Vector3 place = middle + from.normalized * (limit - 0.5f) - (body.corePosition - body.footPosition);
                TeleportHelper.TeleportBody(body, Targets.Ground(place, 4f));
                return;
            }

            // The push is at least 6 even for slow or rooted bodies, so they cannot stand just
            // past the wall.
            float speed = Mathf.Max(6f, body.moveSpeed);
            if (body.characterMotor)
            {
                Vector3 moving = body.characterMotor.velocity;
                // Only the outward part of the current velocity is removed, so a body can still
                // move freely along the wall or back inward.
                float away = Vector3.Dot(moving, -inward);
                if (away > 0f)
                {
                    moving += inward * away;
                }
                // Half the body's speed is then added inward, for example 6 × 0.5 = 3 units per
                // second for a slow body.
                moving += inward * speed * 0.5f;
                body.characterMotor.velocity = moving;
                return;
            }
            if (body.rigidbody)
            {
                Vector3 moving = body.rigidbody.velocity;
                float away = Vector3.Dot(moving, -inward);
                if (away > 0f)
                {
                    moving += inward * away;
                }
                body.rigidbody.velocity = moving + inward * speed * 0.5f;
            }
        }

        // The living held body nearest to a point.
        private HurtBox HeldNear(Vector3 point)
        {
            CharacterBody nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (CharacterBody body in held)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.mainHurtBox)
                {
                    continue;
                }
                float sqr = (body.corePosition - point).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = body;
                }
            }
            return nearest ? nearest.mainHurtBox : null;
        }

        // Anyone alive held inside the dome.
        public bool HoldsAny
        {
            get { return held.Any(body => body && body.healthComponent && body.healthComponent.alive); }
        }

        // Returns one of Haku's hits through every mirror, each needle at the
        // held body nearest that mirror.
        public void Reflect(CharacterBody haku, float damageCoefficient, bool crit, float procCoefficient, DamageSource source)
        {
            if (!NetworkServer.active || ended || !haku)
            {
                return;
            }
            HakuStats.reflections++;
            Flash(haku);
            // Only the first needle of a return earns a needle.
            bool first = true;
            for (int m = 0; m < slots.Length; m++)
            {
                HurtBox target = HeldNear(slots[m].center);
                // With no one held there is no target for any mirror, so the return ends at the
                // first mirror.
                if (!target)
                {
                    return;
                }
                HakuShots.Fire(haku, slots[m].center, target, HakuShots.Look.IceNeedle, new HakuShots.Shot
                {
                    damageCoefficient = damageCoefficient * 0.1f * Bonus,
                    crit = crit,
                    procCoefficient = procCoefficient * 0.5f,
                    source = source,
                    earnsNeedle = first,
                    mark = HakuDamage.dome,
                    marked = true
                }, 0.01f * m, -1f, 0u);
                first = false;
            }
        }

        // The glass catching the light: a ripple at every mirror and a
        // splash sound, at most once per flashGap seconds.
        private void Flash(CharacterBody haku)
        {
            // A return within 0.2 seconds of the last flash fires its needles without another
            // round of ripples and sound.
            if (Time.time - lastFlash < flashGap)
            {
                return;
            }
            lastFlash = Time.time;
            if (HakuAssets.rippleEffect)
            {
                for (int m = 0; m < slots.Length; m++)
                {
                    EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                    {
                        origin = slots[m].center,
                        rotation = slots[m].rotation,
                        scale = 2f
                    }, true);
                }
            }
            if (HakuAssets.waterHitSound != null)
            {
                EffectManager.SimpleSoundEffect(HakuAssets.waterHitSound.index, haku.corePosition, true);
            }
        }

        // Runs round every slot in a stride coprime with the ring, so each is
        // visited once: a double figure crosses to the next slot and a pair
        // of senbon strikes the held body nearest it. Returns how long the
        // whole round takes.
        public float Dance(CharacterBody haku, int entry)
        {
            if (!NetworkServer.active || !haku || slots.Length == 0)
            {
                return 0f;
            }
            HakuStats.dances++;
            int count = slots.Length;
            // The first stride from seven up that is coprime with the ring
            // size, so it visits every slot before it repeats.
            int skip = 7;
            // With twenty-four slots, Gcd(7, 24) is 1, so the stride stays 7 and the loop body
            // never runs; it only climbs if the ring size shares a factor with the stride.
            for (; Gcd(skip, count) != 1; skip++)
            {
            }
            // An entry outside the ring is clamped to its first or last slot rather than rejected.
            int from = Mathf.Clamp(entry, 0, count - 1);
            bool masked = HakuSkins.Masked(haku);
            bool kimono = HakuSkins.InKimono(haku);
            for (int shot = 0; shot < count; shot++)
            {
                int at = from;
                int next = (from + skip) % count;
                from = next;
                float offset = shot * 0.1f;
                Vector3 origin = slots[at].center;
                Vector3 destination = slots[next].center;
                // The first step enters, the rest cycle through three poses.
                uint pose = HakuShots.DoubleCode(shot == 0 ? 0 : 1 + shot % 3, masked, kimono);
                Later.Do(offset, () =>
                {
                    // These callbacks run after Dance returns, so they check again that the dome
                    // still stands and that Haku still exists before they show or fire anything.
                    if (ended || !haku)
                    {
                        return;
                    }
                    HakuShots.Visual(HakuShots.Look.Double, origin, destination, 0.09f, null, pose);
                });
                // The loop variable is copied here because the callbacks below run later;
                // capturing shot itself would give every volley the value it holds once the loop
                // has finished.
                int volley = shot;
                Later.Do(offset + 0.09f, () =>
                {
                    if (ended || !haku)
                    {
                        return;
                    }
                    if (HakuAssets.rippleEffect)
                    {
                        EffectManager.SpawnEffect(HakuAssets.rippleEffect, new EffectData
                        {
                            origin = destination,
                            rotation = slots[next].rotation,
                            scale = 1f
                        }, true);
                    }
                    HurtBox target = HeldNear(destination);
                    if (!target)
                    {
                        return;
                    }
                    // A pair of senbon sharing one crit roll; only the first
                    // earns a needle.
                    bool crit = haku.RollCrit();
                    for (int n = 0; n < 2; n++)
                    {
                        HakuShots.Fire(haku, destination, target, HakuShots.Look.Senbon, new HakuShots.Shot
                        {
                            damageCoefficient = 0.3f * Bonus,
                            crit = crit,
                            procCoefficient = 0.5f,
                            source = DamageSource.Special,
                            earnsNeedle = n == 0,
                            mark = HakuDamage.dome,
                            marked = true
                        }, 0.025f * n, -1f, (uint)(volley + n));
                    }
                });
            }
            uint leave = HakuShots.DoubleCode(5, masked, kimono);
            // After the loop, from holds the slot the last step landed on, so the leaving figure
            // appears where the round ended.
            Vector3 last = slots[from].center;
            Vector3 inward = slots[from].normal;
            Later.Do(count * 0.1f, () =>
            {
                if (ended || !haku)
                {
                    return;
                }
                // The figure leaves through the slot the round ended on.
                HakuShots.Visual(HakuShots.Look.Double, last, last + inward * 0.05f, 0.8f, null, leave);
            });
            // One slot every 0.1 seconds plus a short tail, so with twenty-four slots a round
            // lasts 2.4 + 0.15 = 2.55 seconds, and the leaving figure starts at 2.4.
            return count * 0.1f + 0.15f;
        }

        // Greatest common divisor, for picking a stride coprime with the
        // ring size.
        private static int Gcd(int a, int b)
        {
            return b == 0 ? a : Gcd(b, a % b);
        }

        // The slot closest to a world point.
        public int NearestSlot(Vector3 point)
        {
            int best = 0;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < slots.Length; i++)
            {
                float sqr = (slots[i].center - point).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = i;
                }
            }
            return best;
        }

        // The barrier comes down: a shatter at every mirror, and from each a
        // needle at the nearest body still held.
        private void End()
        {
            // Setting ended first stops pending Dance callbacks, further returns, aiming and
            // interaction at this dome while the shatter plays.
            ended = true;
            CharacterBody haku = Owner ? Owner.GetComponent<CharacterBody>() : null;
            for (int i = 0; i < slots.Length; i++)
            {
                Vector3 center = slots[i].center;
                if (HakuAssets.shatterEffect)
                {
                    EffectManager.SpawnEffect(HakuAssets.shatterEffect, new EffectData
                    {
                        origin = center,
                        scale = 2.6f
                    }, true);
                }
                HurtBox standing = haku ? HeldNear(center) : null;
                if (standing)
                {
                    HakuShots.Fire(haku, center, standing, HakuShots.Look.IceNeedle, new HakuShots.Shot
                    {
                        damageCoefficient = 0.4f * Bonus,
                        crit = haku.RollCrit(),
                        procCoefficient = 0.5f,
                        source = DamageSource.Special,
                        earnsNeedle = i == 0,
                        mark = HakuDamage.dome,
                        marked = true
                    }, 0.01f * i, -1f, 0u);
                }
            }
            // The short delay keeps the dome alive while its last needles and shatter effects go
            // out.
            Destroy(gameObject, 0.15f);
        }

        // The mirror a ray strikes first within maxDistance, or -1.
        public int Aimed(Ray ray, float maxDistance)
        {
            if (ended)
            {
                return -1;
            }
            int best = -1;
            // Each hit shrinks the search distance, so the mirror struck first along the ray wins.
            float bestDistance = maxDistance;
            for (int i = 0; i < slots.Length; i++)
            {
                float distance;
                if (Glass.Hit(ray, slots[i].center, slots[i].normal, slots[i].up, half, bestDistance, out distance))
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        // The owner's first standing dome that a ray strikes, if any.
        public static MirrorDome AimedBy(GameObject owner, Ray ray, float maxDistance)
        {
            foreach (MirrorDome dome in all)
            {
                if (!dome || dome.Owner != owner || dome.ended)
                {
                    continue;
                }
                if (dome.Aimed(ray, maxDistance) >= 0)
                {
                    return dome;
                }
            }
            return null;
        }

        // Her standing dome, if she still has one.
        public static MirrorDome Of(GameObject owner)
        {
            return all.FirstOrDefault(dome => dome && dome.Owner == owner && !dome.ended);
        }

        public string GetContextString(Interactor activator)
        {
            return Language.GetString("QUANENIA_HAKU_DOME_ENTER");
        }

        public Interactability GetInteractability(Interactor activator)
        {
            // Only the owner can use the dome, and not while dead or already carrying the mirror
            // buff.
            if (ended || !activator || activator.gameObject != Owner)
            {
                return Interactability.Disabled;
            }
            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (!body || !body.healthComponent || !body.healthComponent.alive || body.HasBuff(HakuBuffs.mirrorBuff))
            {
                return Interactability.Disabled;
            }
            // Under the lockout buff the prompt still shows but cannot be used.
            if (!body.HasBuff(HakuBuffs.lockoutBuff))
            {
                return Interactability.Available;
            }
            return Interactability.ConditionsNotMet;
        }

        public void OnInteractionBegin(Interactor activator)
        {
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator)
        {
            return false;
        }

        public bool ShouldShowOnScanner()
        {
            return false;
        }

        public bool ShouldProximityHighlight()
        {
            return false;
        }

        public int GetInteractablePriority(Interactor activator)
        {
            // The negative priority lets other interactables near a mirror be chosen first.
            return -10;
        }

        public bool ShouldSpawnLesserInteractionRewards(Interactor interactor)
        {
            return false;
        }
    }

    // A shot's look in flight: it follows its target while the target lives
    // and, on arrival, hides its body while trails and particles fade out.
    public class ShotFlight : MonoBehaviour
    {
        private Vector3 from;
        private Vector3 to;
        private Vector3 aside;
        private CharacterBody target;
        private Transform bird;
        private float age;
        private float duration = 0.1f;
        private bool done;
        private HakuShots.Look look;

        private void Start()
        {
            EffectComponent effect = GetComponent<EffectComponent>();
            EffectData message = effect ? effect.effectData : null;
            from = transform.position;
            to = from + transform.forward;
            uint variation = 0;
            if (message != null)
            {
                from = message.origin;
                to = message.start;
                // Flights shorter than 0.03 seconds are stretched to that, so the progress below
                // never divides by zero.
                duration = Mathf.Max(0.03f, message.genericFloat);
                // The low four bits carry the look, the rest its variation.
                look = (HakuShots.Look)(message.genericUInt & 15u);
                variation = message.genericUInt >> 4;
                GameObject aimed = message.ResolveNetworkedObjectReference();
                target = aimed ? aimed.GetComponent<CharacterBody>() : null;
            }
            bird = transform.Find("Bird");
            // Swallows arc off to one side, so several fired together do not
            // all take the same path.
            if (look == HakuShots.Look.Swallow)
            {
                Vector3 along = to - from;
                Vector3 right = Vector3.Cross(Vector3.up, along);
                // A flight straight up or down has no sideways direction, so world right is used
                // instead.
                right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
                // Four forms: wide to either side, or high to either side.
                switch (variation % 4)
                {
                    case 0: aside = right * 3f + Vector3.up * 1.2f; break;
                    case 1: aside = -right * 3f + Vector3.up * 1.2f; break;
                    case 2: aside = right * 1.5f + Vector3.up * 3f; break;
                    default: aside = -right * 1.5f + Vector3.up * 3f; break;
                }
            }
            else if (look == HakuShots.Look.Dash)
            {
                // A slight arc upward.
                aside = Vector3.up * 0.8f;
            }
            else if (look == HakuShots.Look.Double)
            {
                Stage(variation);
            }
            transform.position = from;
            if ((to - from).sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(to - from);
            }
            DestroyOnTimer expiry = GetComponent<DestroyOnTimer>();
            if (expiry)
            {
                // The object outlives the flight by 0.8 seconds so trails and particles have time
                // to fade after arrival.
                expiry.duration = duration + 0.8f;
            }
            foreach (TrailRenderer trail in GetComponentsInChildren<TrailRenderer>())
            {
                // Trails are cleared after the object jumps to its start, so no streak is drawn
                // from where it was spawned.
                trail.Clear();
            }
        }

        // The double's poses: enter, three flight poses, wait and leave.
        private static readonly string[] doublePoses = { "Dart", "DartFlyA", "DartFlyB", "DartFlyC", "DartWait", "DartLeave" };
        private static readonly float[] doubleHips = { 0.55f, 0.9f, 0.9f, 0.9f, 0.55f, 0.6f };

        const float doubleSize = 1.7f;
        private static readonly Quaternion[] doubleTurns =
        {
            Quaternion.identity,
            new Quaternion(0.1538f, 0.9641f, 0.2098f, -0.0523f),
            new Quaternion(-0.0126f, 0.9761f, 0.2146f, -0.0318f),
            new Quaternion(0.0554f, 0.942f, 0.3012f, 0.1369f),
            Quaternion.identity, Quaternion.identity
        };
        private static readonly Vector3 doubleFlightHips = new Vector3(0f, 0.64f, -0.46f);

        // Her second figure, placed, dressed and set in its pose for the
        // whole flight.
        private void Stage(uint code)
        {
            if (!HakuAssets.clonePrefab)
            {
                return;
            }
            // The low three bits pick the pose, clamped to the last one (leave), so codes 6 and 7
            // also play the leave pose; bits 3 and 4 are the two dressing flags passed on below.
            int pose = Mathf.Min((int)(code & 7u), doublePoses.Length - 1);
            GameObject figure = Instantiate(HakuAssets.clonePrefab, transform);
            const float size = 1.989f;
            figure.transform.localRotation = doubleTurns[pose];
            // Flight poses are turned about the hips; the others stand with
            // their hips dropped to the ground.
            if (pose >= 1 && pose <= 3)
            {
                // Flight poses are placed so the turned hips stay on the shot's path.
                figure.transform.localPosition = -(doubleTurns[pose] * doubleFlightHips) * size;
            }
            else
            {
                figure.transform.localPosition = Vector3.down * doubleHips[pose] * size;
            }
            figure.transform.localScale = Vector3.one * 1.17f * doubleSize;
            Reflections.Dress(figure, (code & 8u) != 0u, (code & 16u) != 0u);
            Animator animator = figure.GetComponent<Animator>();
            if (!animator)
            {
                return;
            }
            // Enter and leave play from their start; the others from a
            // random point.
            animator.Play(doublePoses[pose], animator.GetLayerIndex("FullBody, Override"),
                pose == 0 || pose == 5 ? 0f : Random.value);
        }

        private void Update()
        {
            if (done)
            {
                return;
            }
            age += Time.deltaTime;
            if (target && target.healthComponent && target.healthComponent.alive)
            {
                // The end point follows a living target, so a moving body is still reached; after
                // it dies the last position is kept.
                to = target.corePosition;
            }
            float through = Mathf.Clamp01(age / duration);
            // Swallows ease in and out: half smoothstep, half linear.
            float along = look == HakuShots.Look.Swallow ? through * through * (3f - 2f * through) * 0.5f + through * 0.5f : through;
            // The arc is zero at both ends and largest near the middle, where it reaches three
            // quarters of the offset at half the flight, so the shot still lands on its target.
            Vector3 next = Vector3.Lerp(from, to, along) + aside * (Mathf.Sin(through * Mathf.PI) * (1f - through * 0.5f));
            Vector3 step = next - transform.position;
            if (step.sqrMagnitude > 1e-06f)
            {
                transform.rotation = Quaternion.LookRotation(step);
            }
            transform.position = next;
            // The swallow's wings flap as a change of width.
            if (bird)
            {
                bird.localScale = new Vector3(1f + 0.35f * Mathf.Sin(age * 32f), 1f, 1f) * 0.95f;
            }
            if (through < 1f)
            {
                return;
            }
            done = true;
            // On arrival the body is hidden; trails and particles fade out
            // on their own.
            foreach (Renderer render in GetComponentsInChildren<Renderer>())
            {
                if (render is ParticleSystemRenderer || render is TrailRenderer)
                {
                    continue;
                }
                render.enabled = false;
            }
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}
