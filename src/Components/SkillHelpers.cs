/*
 * Shared helpers for Haku's skills. AirChain and HakuCast are per-body components fetched or
 * created through Get, Targets wraps physics and BullseyeSearch queries for enemies and ground,
 * and Later queues actions to run on a later fixed update.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HakuMod.Survivors.Haku.Components
{
    /// <summary>
    /// Holds a spent flag per body, cleared on any fixed step the motor stands on ground.
    /// </summary>
    public class AirChain : MonoBehaviour
    {
        public bool spent;
        private CharacterMotor motor;

        /// <summary>
        /// Returns the body's existing component or adds one, so every caller shares a single
        /// instance per body.
        /// </summary>
        public static AirChain Get(GameObject body)
        {
            AirChain chain = body.GetComponent<AirChain>();
            return chain ? chain : body.AddComponent<AirChain>();
        }

        public static bool LookingDown(Vector3 aim, float degrees)
        {
            // Example: degrees 30 gives sin 0.5, so the aim must point at least 30 degrees below
            // horizontal. A near-zero aim returns false.
            return aim.sqrMagnitude > 0.0001f && aim.normalized.y <= -Mathf.Sin(degrees * Mathf.Deg2Rad);
        }

        private void Awake()
        {
            motor = GetComponent<CharacterMotor>();
        }

        private void FixedUpdate()
        {
            if (motor && motor.isGrounded) spent = false;
        }
    }

    /// <summary>
    /// Keeps a wallInto vector per body; Get works as AirChain.Get does.
    /// </summary>
    public class HakuCast : MonoBehaviour
    {
        public Vector3 wallInto;

        public static HakuCast Get(GameObject body)
        {
            HakuCast cast = body.GetComponent<HakuCast>();
            return cast ? cast : body.AddComponent<HakuCast>();
        }
    }

    internal static class Targets {
        // Whether a living enemy hurtbox lies within the radius of a point.
        public static bool EnemyNear(GameObject self, TeamIndex team, Vector3 point, float radius) {
            HealthComponent own = self ? self.GetComponent<HealthComponent>() : null;
            Collider[] colliders = Physics.OverlapSphere(point, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < colliders.Length; i++) {
                HurtBox box = colliders[i].GetComponent<HurtBox>();
                // Dead targets, the caller's own health component and hits that friendly-fire
                // rules would stop are skipped; the first remaining hurtbox answers true.
                if (!box || !box.healthComponent || !box.healthComponent.alive || box.healthComponent == own
                    || !FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, team)) continue;
                return true;
            }

            return false;
        }

        // The enemy under the crosshair: sorted by angle, so a closer
        // enemy off the crosshair does not win over one under it.
        public static HurtBox UnderCrosshair(GameObject self, TeamIndex team, Ray aim, float range, float angle, bool sight = true) {
            BullseyeSearch search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(team), filterByLoS = sight,
                searchOrigin = aim.origin, searchDirection = aim.direction, sortMode = BullseyeSearch.SortMode.Angle,
                maxDistanceFilter = range, maxAngleFilter = angle
            };
            search.RefreshCandidates();
            // The caller is removed from the candidates before results are read.
            search.FilterOutGameObject(self);
            foreach (HurtBox box in search.GetResults()) if (box && box.healthComponent && box.healthComponent.alive && box.healthComponent.body) return box;
            return null;
        }

        public static List<HurtBox> Near(TeamIndex team, Vector3 point, float radius, bool sight = false) {
            // Searching up with a 180 degree angle covers every direction, so only the radius
            // limits the search.
            BullseyeSearch search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(team), filterByLoS = sight,
                searchOrigin = point, searchDirection = Vector3.up, sortMode = BullseyeSearch.SortMode.Distance, maxDistanceFilter = radius, maxAngleFilter = 180f
            };
            search.RefreshCandidates();
            List<HurtBox> found = new List<HurtBox>();
            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            // Results come nearest first, so the seen set keeps only the closest hurtbox of each
            // enemy.
            foreach (HurtBox box in search.GetResults()) if (box && box.healthComponent && box.healthComponent.alive && seen.Add(box.healthComponent)) found.Add(box);
            return found;
        }

        // The enemy nearest a point, or null.
        public static HurtBox Nearest(TeamIndex team, Vector3 point, float radius) {
            List<HurtBox> found = Near(team, point, radius);
            return found.Count > 0 ? found[0] : null;
        }

        // Where the aim lands: the world, or an enemy the crosshair lands
        // on. Nothing in range: the end of the aim line.
        public static Vector3 AimPoint(GameObject self, Ray aim, float range) {
            if (Util.CharacterRaycast(self, aim, out RaycastHit hit, range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)) return hit.point;
            return aim.GetPoint(range);
        }

        // Down from a point onto the ground below it.
        public static Vector3 Ground(Vector3 point, float depth = 8f) {
            // The ray starts 1.5 units above the point and runs depth plus 1.5, so with the
            // default 8 it finds ground up to 8 units below; a miss returns the point unchanged.
            if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, depth + 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return hit.point;
            return point;
        }

        public static TeamIndex TeamOf(CharacterBody body) {
            // With no body or team component the team is taken as Player.
            return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
        }
    }

    // Delayed actions, run from the fixed update against Time.fixedTime.
    public static class Later
    {
        private static readonly List<Pending> pending = new List<Pending>();
        private static bool hooked;
        // Fixed-update passes since start, and actions run.
        public static int ticks;
        public static int ran;

        /// <summary>
        /// Actions still queued.
        /// </summary>
        public static int Waiting { get { return pending.Count; } }

        public static void Do(float seconds, Action action)
        {
            if (action == null) return;
            // The fixed-update hook and the run-end clear are added once, on the first call.
            if (!hooked)
            {
                hooked = true;
                RoR2Application.onFixedUpdate += Tick;
                // A dropped run takes its pending work with it.
                Run.onRunDestroyGlobal += _ => pending.Clear();
            }
            // Zero or negative delays run at once, inside this call, and are never queued.
            if (seconds <= 0) { Safe(action); return; }
            // Example: at fixed time 10 with seconds 0.5, the action runs on the first tick whose
            // fixed time is 10.5 or later.
            pending.Add(new Pending { at = Time.fixedTime + seconds, action = action });
        }

        private static void Tick()
        {
            ticks++;
            if (pending.Count == 0) return;
            float now = Time.fixedTime;
            // Due actions run in the order they were queued. Each is removed before it runs and
            // the index steps back, so none is skipped; an action queued by a running one lies in
            // the future and waits for a later tick.
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].at > now) continue;
                Action action = pending[i].action;
                pending.RemoveAt(i);
                i--;
                Safe(action);
            }
        }

        private static void Safe(Action action)
        {
            // The counter rises even when the action throws; the error is logged and the remaining
            // due actions still run.
            try { ran++; action(); }
            catch (Exception e) { Log.Error("Later: " + e); }
        }

        private struct Pending { public float at; public Action action; }
    }
}
