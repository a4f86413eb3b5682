using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace HakuMod.Survivors.Haku.Components
{
    /// <summary>
    /// The obi's hang, the waist ribbons' sway and the kimono skirt. The
    /// game's DynamicBone and DynamicBoneCollider are found by reflection and
    /// added to each chain, with capsule colliders along the legs. The skirt's
    /// pleats are also turned out of the legs' way (KimonoFollowLegs) and
    /// capped near their target pose (KimonoLimit).
    /// </summary>
    public static class ClothPhysics
    {
        /// <summary>
        /// The rig's name prefix. Every bone name below is built from it.
        /// </summary>
        private const string Prefix = "1hak00t0 ";
        private const string Obi = "1hak00t0 obi01";
        private const string KimonoSkirt = "1hak00t0 kimono skirt";

        // the waist ribbons around the obi
        private static readonly string[] flaps =
        {
            Prefix + "fr waist wear01", Prefix + "r waist wear01", Prefix + "br waist wear01",
            Prefix + "fl waist wear01", Prefix + "l waist wear01", Prefix + "bl waist wear01"
        };

        // the legs, bone to bone with their half-width - shared by the
        // colliders of every chain
        private static readonly (string, string, float)[] legs =
        {
            (Prefix + "l thigh", Prefix + "l calf", 0.11f),
            (Prefix + "r thigh", Prefix + "r calf", 0.11f),
            (Prefix + "l calf", Prefix + "l foot", 0.09f),
            (Prefix + "r calf", Prefix + "r foot", 0.09f)
        };

        // the kimono skirt: eight pleats of four bones each, with a hem bone
        // below them
        private const int kimonoChains = 8;
        /// <summary>
        /// Bones 0 to 3 form the pleat. Bone 4 is the hem and is read only as a point, not posed.
        /// </summary>
        private const int kimonoSegments = 4;

        // how strongly each pleat follows its thigh; the back row mirrors the
        // front
        private static readonly float[] kimonoFollow = { 0.6f, 0.45f, 0.25f, 0.15f };

        /// <summary>
        /// Runs once per model. It adds components each time, so a second call on the same model
        /// stacks them. If DynamicBone is missing nothing sways, while a missing collider type only
        /// drops the colliders.
        /// </summary>
        public static void Setup(GameObject model)
        {
            if (!model) return;

            var boneType = Type.GetType("DynamicBone, Assembly-CSharp");
            var colliderType = Type.GetType("DynamicBoneCollider, Assembly-CSharp");
            if (boneType == null)
            {
                Log.Warning("the game's DynamicBone wasn't found: Haku's obi won't sway");
                return;
            }

            // bone names may repeat: keep the first of each name
            var bones = new Dictionary<string, Transform>();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                // Keeping the first name found means a duplicated bone deeper in the hierarchy
                // cannot replace the one used.
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;
            }

            // The same leg capsules are built twice at different widths: 0.85 of the leg width for
            // the ribbons and 0.6 for the obi.
            var ribbonColliders = Colliders(bones, colliderType, 0.85f);
            var obiColliders = Colliders(bones, colliderType, 0.6f);

            int configured = 0;

            // the obi: hangs from its waist and swings with the body.
            if (bones.TryGetValue(Obi, out var obiWaist))
            {
                if (bones.TryGetValue("1hak00t0 obi05nub", out var obiEnd))
                {
                    // keeps the obi's end hanging down before the dynamics run
                    var align = model.AddComponent<ObiHang>();
                    align.top = obiWaist;
                    align.end = obiEnd;
                }

                // The obi is set up last in its block. ObiHang (order -50) is added first, so the
                // end is aligned before the dynamics read the pose.
                var dynamicBone = obiWaist.gameObject.AddComponent(boneType);
                Set(dynamicBone, "m_Root", obiWaist);
                Set(dynamicBone, "m_UpdateRate", 60f);
                Set(dynamicBone, "m_Damping", 0.30f);
                Set(dynamicBone, "m_Elasticity", 0.12f);
                Set(dynamicBone, "m_Stiffness", 0.45f);
                Set(dynamicBone, "m_Inert", 0.85f);
                Set(dynamicBone, "m_Radius", 0.03f);
                Set(dynamicBone, "m_EndLength", 0f);
                Set(dynamicBone, "m_Gravity", new Vector3(0f, -0.003f, 0f));
                // The obi is given the narrower capsule set.
                AddColliders(dynamicBone, obiColliders);
                configured++;
            }

            // the waist ribbons: a lighter swing than the obi
            foreach (var name in flaps)
            {
                if (bones.TryGetValue(name, out var bone))
                {
                    var dynamicBone = bone.gameObject.AddComponent(boneType);
                    Set(dynamicBone, "m_Root", bone);
                    Set(dynamicBone, "m_UpdateRate", 60f);
                    Set(dynamicBone, "m_Damping", 0.25f);
                    Set(dynamicBone, "m_Elasticity", 0.14f);
                    Set(dynamicBone, "m_Stiffness", 0.5f);
                    Set(dynamicBone, "m_Inert", 0.6f);
                    Set(dynamicBone, "m_Radius", 0.02f);
                    Set(dynamicBone, "m_EndLength", 0f);
                    Set(dynamicBone, "m_Gravity", new Vector3(0f, -0.002f, 0f));
                    AddColliders(dynamicBone, ribbonColliders);
                    configured++;
                }
            }

            // The kimono builds its own capsules rather than using either set above.
            int kimono = SetupKimono(model, bones, boneType, colliderType);

            Log.Info($"Haku's cloth: {configured} chains swaying (obi and skirt), " +
                $"{kimono} of the kimono's skirt, {ribbonColliders.Count + obiColliders.Count} leg colliders");
        }

        // the kimono skirt: a DynamicBone on each pleat with its own leg
        // capsules, then the components that turn the pleats out of the legs'
        // way and cap them near their target. Returns the pleats set up.
        private static int SetupKimono(GameObject model,
            Dictionary<string, Transform> bones, Type boneType, Type colliderType)
        {
            var limbColliders = new List<Component>();
            if (colliderType != null)
            {
                // Each capsule is centred halfway along its segment, with radius 0.75 of the width
                // and length equal to the span plus 1.5 widths. For a 0.4 thigh span that is 0.4 +
                // 0.165 = 0.565.
                foreach (var (from, to, width) in legs)
                {
                    if (!bones.TryGetValue(from, out var fromBone) || !bones.TryGetValue(to, out var toBone)) continue;
                    var span = fromBone.InverseTransformPoint(toBone.position);
                    limbColliders.Add(Capsule(colliderType, fromBone, span * 0.5f,
                        width * 0.75f, Mathf.Abs(span[DominantAxis(span)]) + 1.5f * width, DominantAxis(span)));
                }
                // and a round collider on each calf
                foreach (string side in new[] { "l", "r" })
                {
                    // An axis of 0 with height 0 makes a ball that pads the knee.
                    if (bones.TryGetValue(Prefix + side + " calf", out var calf))
                        limbColliders.Add(Capsule(colliderType, calf,
                            Vector3.zero, 0.09f, 0f, 0));
                }
            }

            var chains = new List<KimonoFollowLegs.Chain>();
            int configured = 0;
            for (int i = 0; i < kimonoChains; i++)
            {
                if (!bones.TryGetValue($"{KimonoSkirt}{i} 0", out var top)) continue;
                if (!top.parent) continue;  // nothing to hang from

                var dynamicBone = top.gameObject.AddComponent(boneType);
                Set(dynamicBone, "m_Root", top);
                Set(dynamicBone, "m_UpdateRate", 60f);
                Set(dynamicBone, "m_Damping", 0.3f);
                Set(dynamicBone, "m_Elasticity", 0.1f);
                Set(dynamicBone, "m_Stiffness", 0.42f);
                Set(dynamicBone, "m_Inert", 0.8f);
                Set(dynamicBone, "m_Radius", 0.035f);
                Set(dynamicBone, "m_EndLength", 0f);
                Set(dynamicBone, "m_Gravity", new Vector3(0f, -0.003f, 0f));
                AddColliders(dynamicBone, limbColliders);
                configured++;

                // Chains 0 to 3 follow the left thigh and chains 4 to 7 follow the right.
                bool front = i < kimonoChains / 2;
                string leg = front ? "l" : "r";
                if (!bones.TryGetValue(Prefix + leg + " thigh", out var thigh)
                    || !bones.TryGetValue(Prefix + leg + " calf", out var calf)) continue;

                var span = top.parent.InverseTransformDirection(calf.position - thigh.position);
                // A zero thigh span would give no rest direction to turn from, so that pleat keeps
                // its DynamicBone but is not steered.
                if (span.sqrMagnitude < 1e-6f) continue;

                var pleat = new List<Transform> { top };
                for (int s = 1; s < kimonoSegments; s++)
                {
                    if (!bones.TryGetValue($"{KimonoSkirt}{i} {s}", out var bone)) break;
                    pleat.Add(bone);
                }

                // A pleat without its hem bone is left out, since Need and Frame measure from the
                // hem.
                if (!bones.TryGetValue($"{KimonoSkirt}{i} 4", out var hem)) continue;
                chains.Add(new KimonoFollowLegs.Chain
                {
                    bone = top,
                    thigh = thigh,
                    calf = calf,
                    restLocal = top.localRotation,
                    targetLocal = top.localRotation,
                    restThigh = span.normalized,
                    weight = kimonoFollow[front ? i : kimonoChains - 1 - i],
                    bones = pleat.ToArray(),
                    restLocals = pleat.ConvertAll(b => b.localRotation).ToArray(),
                    hemLocal = top.InverseTransformPoint(hem.position)
                });
            }
            if (chains.Count == 0) return configured;

            // outward, seen from above: from the skirt's centre to each pleat,
            // kept in the pleat's parent space
            foreach (var chain in chains)
            {
                // The centre is the mean of all steered pleat tops. Only the flat part of the
                // offset counts as outward.
                var outward = Vector3.zero;
                foreach (var other in chains) outward += other.bone.position;
                outward = chain.bone.position - outward / chains.Count;
                outward.y = 0f;
                // Stored in parent space so it turns with the hips rather than staying fixed in
                // the world.
                chain.outLocal = chain.bone.parent.InverseTransformDirection(outward.normalized);
            }

            var legPoints = new List<KimonoFollowLegs.LegPoint>();
            foreach (var side in new[] { "l ", "r " })
            {
                if (!(bones.TryGetValue(Prefix + side + "thigh", out var thighBone)
                    && bones.TryGetValue(Prefix + side + "calf", out var calfBone)
                    && bones.TryGetValue(Prefix + side + "foot", out var footBone))) continue;
                legPoints.Add(new KimonoFollowLegs.LegPoint { 
                    from = thighBone, 
                    to = calfBone, 
                    at = 0.5f, 
                    radius = 0.1f });
                legPoints.Add(new KimonoFollowLegs.LegPoint { 
                    from = thighBone, 
                    to = calfBone, 
                    at = 1f, 
                    radius = 0.09f });
                legPoints.Add(new KimonoFollowLegs.LegPoint { 
                    from = calfBone, 
                    to = footBone, 
                    at = 0.5f, 
                    radius = 0.075f });
                legPoints.Add(new KimonoFollowLegs.LegPoint { 
                    from = calfBone, 
                    to = footBone, 
                    at = 1f, 
                    radius = 0.07f });
                if (bones.TryGetValue(Prefix + side + "toe0", out var toe0)) 
                    legPoints.Add(new KimonoFollowLegs.LegPoint {
                        from = footBone, 
                        to = toe0, 
                        at = 1f, 
                        radius = 0.06f });
            }

            // One array is shared between both components, so targetLocal written by
            // KimonoFollowLegs is what KimonoLimit clamps to.
            var followChains = chains.ToArray();
            var follow = model.AddComponent<KimonoFollowLegs>();
            follow.chains = followChains;
            follow.legPoints = legPoints.ToArray();
            model.AddComponent<KimonoLimit>().chains = followChains;

            return configured;
        }

        private static Component Capsule(Type colliderType, Transform bone,
            Vector3 center, float radius, float height, int axis)
        {
            var collider = bone.gameObject.AddComponent(colliderType);
            Set(collider, "m_Center", center);
            Set(collider, "m_Radius", radius);
            Set(collider, "m_Height", height);
            SetEnum(collider, "m_Direction", axis);
            return collider;
        }

        /// <summary>
        /// A capsule collider along each leg segment - the game's own
        /// DynamicBoneCollider component - its radius the segment's width
        /// times the share.
        /// </summary>
        private static List<Component> Colliders(
            Dictionary<string, Transform> bones, Type colliderType, float share)
        {
            var result = new List<Component>();
            if (colliderType == null) return result;

            foreach (var (from, to, width) in legs)
            {
                if (!bones.TryGetValue(from, out var fromBone) || !bones.TryGetValue(to, out var toBone)) continue;

                var reach = width * share;
                var span = fromBone.InverseTransformPoint(toBone.position);
                int axis = DominantAxis(span);
                var collider = fromBone.gameObject.AddComponent(colliderType);
                Set(collider, "m_Center", span * 0.5f);
                Set(collider, "m_Radius", reach);
                // The span plus one full radius at each end. Width 0.11 with share 0.85 gives
                // radius 0.0935 and adds 0.187.
                Set(collider, "m_Height", Mathf.Abs(span[axis]) + 2f * reach);
                SetEnum(collider, "m_Direction", axis);
                result.Add(collider);
            }
            return result;
        }

        /// <summary>
        /// Appends to the dynamic bone's public collider list, creating the
        /// list when it is missing.
        /// </summary>
        private static void AddColliders(Component dynamicBone, List<Component> colliders)
        {
            // Does nothing when the field is absent or there is nothing to add.
            var field = dynamicBone.GetType().GetField("m_Colliders", BindingFlags.Public | BindingFlags.Instance);
            if (field == null || colliders.Count == 0) return;

            var items = field.GetValue(dynamicBone) as IList;
            if (items == null)
            {
                items = Activator.CreateInstance(field.FieldType) as IList;
                field.SetValue(dynamicBone, items);
            }
            if (items == null) return;
            foreach (var collider in colliders) items.Add(collider);
        }

        private static void Set(Component component, string name, object value)
        {
            var field = component.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            // Silently skips a field that is missing or of another type, so a renamed or retyped
            // game field stays at its default.
            if (field != null && field.FieldType.IsInstanceOfType(value)) field.SetValue(component, value);
        }

        private static void SetEnum(Component component, string name, int value)
        {
            var field = component.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null && field.FieldType.IsEnum) field.SetValue(component, Enum.ToObject(field.FieldType, value));
        }

        private static int DominantAxis(Vector3 vector)
        {
            float x = Mathf.Abs(vector.x), y = Mathf.Abs(vector.y), z = Mathf.Abs(vector.z);
            // Ties go to x, then y.
            return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
        }
    }

    /// <summary>
    /// Turns the obi's top bone so its end hangs toward the body's down,
    /// tilted slightly back, before the dynamics run.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class ObiHang : MonoBehaviour
    {
        // how much of the correction is applied
        private const float share = 0.8f;

        // degrees the hang is tilted about the body's right axis
        private const float behind = 12f;

        public Transform top;
        public Transform end;

        private void LateUpdate()
        {
            if (!top || !end) return;

            var spread = end.position - top.position;
            if (spread.sqrMagnitude < 1e-6f) return;

            // The target is body-down tilted 12 degrees about the body's right axis, not world
            // down.
            var rest = Quaternion.AngleAxis(behind, transform.right) * Vector3.down;
            // Applied on the world side and only 80 percent of the way, so the end approaches
            // straight down over a few frames instead of snapping.
            top.rotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(spread, rest), share) * top.rotation;
        }
    }

    /// <summary>
    /// Turns each pleat of the kimono skirt with its thigh, widens it out of
    /// the way of the legs where a limb stands in front of its hem, and adds a
    /// slow breeze on top.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public class KimonoFollowLegs : MonoBehaviour
    {
        [Serializable]
        public class LegPoint
        {
            public Transform from;
            public Transform to;
            public float at;
            public float radius;
        }

        [Serializable]
        public class Chain
        {
            // one pleat, top to hem: the chain turns the first bone and
            // measures the hem in its frame
            public Transform bone;
            public Transform thigh;
            public Transform calf;
            public Quaternion restLocal;
            public Vector3 restThigh;
            public float weight;

            // the whole chain, top first, and the rest pose of each bone
            public Transform[] bones;
            public Quaternion[] restLocals;

            public Quaternion targetLocal;
            public Vector3 hemLocal;
            public Vector3 outLocal;
        }

        // the largest turn a pleat takes toward its thigh
        private const float maxTurn = 60f;

        public LegPoint[] legPoints;

        public Chain[] chains;

        // share of a neighbouring pleat's widening that a pleat takes on
        private const float neighbourShare = 0.7f;

        // how far each pleat must widen to clear the legs, this frame
        private float[] needs;

        private const float maxClear = 75f;
        private const float clearMargin = 0.02f;
        private const float spread = 0.14f;

        // the breeze: angles in degrees, rates in cycles per second, and the
        // phase lag between neighbouring pleats
        private const float breezeOut = 4.5f;
        private const float breezeSide = 3.5f;
        private const float breezeOutRate = 0.6f;
        private const float breezeSideRate = 0.4f;
        private const float breezeLag = 0.8f;

        private void LateUpdate()
        {
            if (chains == null) return;
            // needs is rebuilt whenever the chain count changes, so it is indexed only in step
            // with chains.
            if (needs == null || needs.Length != chains.Length) needs = new float[chains.Length];

            // each pleat follows its thigh's turn since the rest pose, by its
            // weight, in the pleat's parent space.
            for (int i = 0; i < chains.Length; i++)
            {
                var chain = chains[i];
                // Cleared first so a skipped chain never passes a stale need to its neighbours.
                needs[i] = 0f;
                if (chain == null || !chain.bone || !chain.thigh || !chain.calf || !chain.bone.parent) continue;
                var span = chain.bone.parent.InverseTransformDirection(chain.calf.position - chain.thigh.position);
                if (span.sqrMagnitude < 1e-6f) continue;

                var full = Quaternion.Slerp(Quaternion.identity,
                    Quaternion.FromToRotation(chain.restThigh, span.normalized), chain.weight);
                full.ToAngleAxis(out float angle, out var axis);
                // Maps the angle into -180 to 180 so the cap below uses the shorter turn.
                if (angle > 180f) angle -= 360f;

                if (Mathf.Abs(angle) > maxTurn)
                    full = Quaternion.AngleAxis(Mathf.Sign(angle) * maxTurn, axis);

                chain.targetLocal = full * chain.restLocal;
                needs[i] = Need(chain);
            }

            // a pleat widens as much as it needs itself, or a share of what
            // its neighbours need, whichever is more.
            int n = chains.Length;
            for (int i = 0; i < n; i++)
            {
                var chain = chains[i];
                if (chain == null || !chain.bone || !chain.bone.parent || !chain.thigh || !chain.calf) continue;

                // The skirt is treated as a ring: chain 0's neighbours are chain 7 and chain 1.
                // With a neighbour needing 30 and itself 10, a pleat widens 21.
                float extra = Mathf.Max(needs[i], neighbourShare * Mathf.Max(needs[(i + n - 1) % n], needs[(i + 1) % n]));

                chain.targetLocal = Breeze(chain, Turn(chain, chain.targetLocal, extra), i);
                // The bone is written before the dynamics run (order -60). The dynamics then swing
                // it from this pose.
                chain.bone.localRotation = chain.targetLocal;
            }
        }

        /// <summary>
        /// A slow swing around two axes at once: across the pleat (cross of
        /// its down and outward lines) and around its outward line.
        /// </summary>
        private static Quaternion Breeze(Chain chain, Quaternion local, int index)
        {
            if (!Frame(chain, local, out var parent, out var down,
                out var outward, out _)) return local;

            // Time.time is used rather than fixed time, so the breeze follows the frame time.
            float angle = Time.time * 2f * Mathf.PI;
            // The outward angle runs from 0 to 4.5 degrees and never folds inward. Sideways sways
            // plus and minus 3.5 degrees.
            float outAngle = breezeOut * (0.5f + 0.5f * Mathf.Sin(angle * breezeOutRate - index * breezeLag));
            float sideAngle = breezeSide * Mathf.Sin(angle * breezeSideRate - index * breezeLag * 0.6f + 1.3f);

            // Outward swing: deepen or narrow the fold.
            // Sideways swing: rock the pleat around its outward line.
            var moved = Quaternion.AngleAxis(outAngle, Vector3.Cross(down, outward))
                * Quaternion.AngleAxis(sideAngle, outward)
                * (parent * local);
            return Quaternion.Inverse(parent) * moved;
        }

        /// <summary>
        /// Swings a pleat outward by the requested angle, capped at maxClear.
        /// </summary>
        private static Quaternion Turn(Chain chain, Quaternion local, float need)
        {
            if (need <= 0f || !Frame(chain, local, out var parent, out var down,
                out var outward, out _)) return local;

            var turned = Quaternion.AngleAxis(Mathf.Min(need, maxClear),
                Vector3.Cross(down, outward)) * (parent * local);
            return Quaternion.Inverse(parent) * turned;
        }

        /// <summary>
        /// The chain's hem line: the unit direction down to the hem, the
        /// outward direction square to it, and the hem's length. False when
        /// the line can't be measured - the chain holds still.
        /// </summary>
        private static bool Frame(Chain chain, Quaternion local, out Quaternion parentRot,
            out Vector3 down, out Vector3 outward, out float length)
        {
            parentRot = chain.bone.parent.rotation;
            // Uses only the x scale, which assumes uniform scale on the pleat.
            length = chain.hemLocal.magnitude * chain.bone.lossyScale.x;
            down = (parentRot * local) * chain.hemLocal.normalized;

            outward = parentRot * chain.outLocal;
            outward -= down * Vector3.Dot(outward, down);
            // False when outward is within 30 degrees of the hem line (squared length 0.25 means a
            // remaining length of 0.5). A near-parallel cross would give an unstable axis.
            if (chain.hemLocal.sqrMagnitude < 1e-6f || outward.sqrMagnitude < 0.25f) return false;

            outward.Normalize();
            return true;
        }

        /// <summary>
        /// How far, in degrees, the chain's hem line would have to widen to
        /// clear the leg points along its length, weaker for points off to
        /// the side.
        /// </summary>
        private float Need(Chain chain)
        {
            if (legPoints == null || !Frame(chain, chain.targetLocal,
                out _, out var down, out var outward, out var maxLength)) return 0f;

            var origin = chain.bone.position;
            var across = Vector3.Cross(down, outward);

            float need = 0f;
            foreach (var leg in legPoints)
            {
                if (leg == null || !leg.from || !leg.to) continue;

                var rel = Vector3.Lerp(leg.from.position, leg.to.position, leg.at) - origin;
                float ahead = Vector3.Dot(rel, down);
                float cross = Mathf.Abs(Vector3.Dot(rel, across));
                // A leg point counts only when it lies below the top within the hem's length plus
                // the point's radius, and within 0.14 across.
                if (ahead <= 0.01f || ahead > maxLength + leg.radius || cross > spread) continue;

                // The angle needed to push the hem past the point plus 0.02 of margin. It fades
                // linearly to 0 at the spread edge, so a point 0.07 across counts at half.
                float arc = Mathf.Atan2(Vector3.Dot(rel, outward) + leg.radius + clearMargin, ahead)
                    * Mathf.Rad2Deg * (1f - cross / spread);
                if (arc > need) need = arc;
            }
            return need;
        }
    }

    /// <summary>
    /// Runs last: keeps every bone of each pleat within maxSwing degrees of
    /// its target pose, composed from the top down, after the dynamics have
    /// moved it.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class KimonoLimit : MonoBehaviour
    {
        public KimonoFollowLegs.Chain[] chains;

        private const float maxSwing = 22f;

        private void LateUpdate()
        {
            if (chains == null) return;

            foreach (var chain in chains)
            {
                if (chain == null || chain.bones == null || chain.bones.Length == 0
                    || !chain.bones[0] || !chain.bones[0].parent) continue;

                // full is the composed target down to this bone, and lag is the composed clamped
                // pose of its parents. Each bone is compared in the same frame as its target.
                var full = Quaternion.identity;
                var lag = Quaternion.identity;
                for (int i = 0; i < chain.bones.Length; i++)
                {
                    var bone = chain.bones[i];
                    if (!bone) break;

                    // the target pose down to this bone, against the pose it has
                    full = full * (i == 0 ? chain.targetLocal : chain.restLocals[i]);

                    var now = lag * bone.localRotation;
                    float angle = Quaternion.Angle(full, now);
                    if (angle > maxSwing)
                    {
                        // Pulls the pose back onto the 22 degree boundary in the direction it had
                        // swung.
                        now = Quaternion.Slerp(full, now, maxSwing / angle);
                        bone.localRotation = Quaternion.Inverse(lag) * now;
                    }
                    // The clamped pose is carried down, so a child is judged against its clamped
                    // parent and not its raw one.
                    lag = now;
                }
            }
        }
    }
}
