using System;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    // The entrance camera. Fixed in space, slow, and held for the whole run-in
    // rather than being switched between shots.
    public class IntroCamera
    {
        private readonly GameObject body;
        private readonly Vector3 feet;
        private readonly Vector3 forward;
        private readonly Shot[] shots;
        private readonly float scale;
        private CameraRigController rig;
        private Stand stand;
        private bool released;
        private float time;

        public struct Shot
        {
            public float time;
            public float yaw;
            public float distance;
            public float height;
            public float look;
            public float fov;
            public float ahead;
            public Shot(float time, float yaw, float distance, float height, float look,
                float fov = 60f, float ahead = 0f)
            {
                this.time = time;
                this.yaw = yaw;
                this.distance = distance;
                this.height = height;
                this.look = look;
                this.fov = fov;
                this.ahead = ahead;
            }
        }

        // How faded the black overlay may still be for the screen to count as clear.
        private const float clearEnough = 0.6f;

        // Every distance, height and aim below is in the body's own size for
        // close shots, eased back to plain units between these distances.
        private const float scaledUpTo = 4f;
        /// <summary>
        /// Between 4 and 10 units the body's size is eased out; beyond 10 the units are plain.
        /// </summary>
        private const float plainFrom = 10f;
        private static readonly FieldInfo fadeAlpha =
            typeof(FadeToBlackManager).GetField("alpha", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo lerpCameraState =
            typeof(CameraRigController).GetField("lerpCameraState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // Whether the black over everything has made it out of the way.
        public static bool ScreenClear()
        {
            if (FadeToBlackManager.fadeCount > 0)
                return false;
            // If the field cannot be found, the fade count alone decides.
            return fadeAlpha == null || (float)fadeAlpha.GetValue(null) <= clearEnough;
        }

        public IntroCamera(GameObject body, Vector3 feet, Vector3 forward, params Shot[] shots)
        {
            this.body = body;
            this.feet = feet;
            // The body's own facing, with the tilt taken off, so the shots
            // line up with it.
            forward.y = 0f;
            // A straight up or zero facing falls back to world forward.
            this.forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            this.shots = shots;
            // The model's size, read once, so the shots scale with it.
            var model = body ? body.GetComponent<ModelLocator>() : null;
            // Taken from the model's vertical scale; a body with no model counts as size 1.
            scale = model && model.modelTransform ? model.modelTransform.lossyScale.y : 1f;
        }

        public void Update(float time)
        {
            this.time = time;
            // Once a rig is taken, or after release, no new rig is searched for.
            if (rig || released)
                return;
            foreach (CameraRigController candidate in CameraRigController.readOnlyInstancesList)
            {
                // Skips rigs that already have an override, so the entrance never takes over
                // another camera.
                if (!candidate || candidate.target != body || candidate.hasOverride || !Own(candidate))
                    continue;
                rig = candidate;

                // No fading on this rig while the entrance holds it.
                rig.enableFading = false;
                stand = Stand.Create(this, body);
                // No blend time, so the shot starts as an instant cut.
                rig.SetOverrideCam(stand, 0f);
                break;
            }
        }

        // Only a rig whose viewer is playing as this body.
        private bool Own(CameraRigController candidate)
        {
            var viewed = candidate.viewer ? candidate.viewer.GetCurrentBody() : null;
            return viewed && viewed.gameObject == body;
        }

        // Hand the camera back over a blend so it comes back where the player
        // is actually standing; by default as long as the intro's last swing behind her.
        public void Release(float blend = 0.4f)
        {
            released = true;
            if (rig)
            {
                rig.enableFading = true;

                if (stand && rig.IsOverrideCam(stand))
                {
                    // The hand-over blends from the shot toward an aim along
                    // the body's facing rather than from the shot's own aim.
                    CameraState shotBeforeHandover = rig.currentCameraState;
                    CameraState face = shotBeforeHandover;
                    face.rotation = Quaternion.LookRotation(forward);
                    rig.currentCameraState = face;
                    rig.SetOverrideCam(null, blend);
                    if (lerpCameraState != null)
                        lerpCameraState.SetValue(rig, shotBeforeHandover);
                    rig.currentCameraState = shotBeforeHandover;
                }
                rig = null;
            }
            if (stand)
                UnityEngine.Object.Destroy(stand.gameObject);
            stand = null;
        }

        // 0 holds the fixed shot's aim; higher pulls the aim toward track.
        public Vector3 track;
        public float trackWeight;

        private void GetCameraState(ref CameraState cameraState)
        {
            Shot shot = Sample(time);

            // Fully scaled for close shots, ramped off for far ones.
            float unit = Mathf.Lerp(scale, 1f, Mathf.SmoothStep(0f, 1f,
                (shot.distance - scaledUpTo) / (plainFrom - scaledUpTo)));

            // Measured from the feet rather than the hips.
            Vector3 feet = this.feet + forward * shot.ahead * unit;
            Vector3 look = feet + Vector3.up * shot.look * unit;
            Vector3 position = feet + (Quaternion.AngleAxis(shot.yaw, Vector3.up)
                * forward * shot.distance + Vector3.up * shot.height) * unit;

            // A shot that passes through the world is pulled in front of it.
            Vector3 toward = position - look;
            float length = toward.magnitude;
            RaycastHit hit;
            if (length > 0.01f && Physics.SphereCast(look, 0.3f, toward / length,
                out hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                position = look + toward / length * Mathf.Max(0.8f, hit.distance);

            if (trackWeight > 0f)
                look = Vector3.Lerp(look, track, Mathf.Clamp01(trackWeight));

            cameraState.position = position;
            cameraState.rotation = Quaternion.LookRotation(look - position);
            cameraState.fov = shot.fov;
        }

        private Shot Sample(float t)
        {
            // With no shots given, a default shot 6 units back and 1.2 up is used.
            if (shots.Length == 0)
                return new Shot(0f, 0f, 6f, 1.2f, 1f);
            if (t <= shots[0].time)
                return shots[0];
            for (int i = 1; i < shots.Length; i++)
            {
                if (t >= shots[i].time)
                    continue;
                var previous = shots[i - 1];
                var next = shots[i];
                // SmoothStep eases each segment, and the Max guards two shots with equal times
                // from dividing by zero.
                float blend = Mathf.SmoothStep(0f, 1f,
                    (t - previous.time) / Mathf.Max(0.001f, next.time - previous.time));
                return new Shot(t,
                    Mathf.Lerp(previous.yaw, next.yaw, blend),
                    Mathf.Lerp(previous.distance, next.distance, blend),
                    Mathf.Lerp(previous.height, next.height, blend),
                    Mathf.Lerp(previous.look, next.look, blend),
                    Mathf.Lerp(previous.fov, next.fov, blend),
                    Mathf.Lerp(previous.ahead, next.ahead, blend));
            }
            // Past the last shot's time, the last shot holds.
            return shots[shots.Length - 1];
        }

        private class Stand : MonoBehaviour, ICameraStateProvider
        {
            private IntroCamera owner;
            private GameObject body;

            public static Stand Create(IntroCamera owner, GameObject body)
            {
                var stand = new GameObject("IntroCamera").AddComponent<Stand>();
                stand.owner = owner;
                stand.body = body;
                return stand;
            }

            void Update()
            {
                // A dead end for the camera otherwise.
                if (!body)
                    Destroy(gameObject);
            }

            public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
            {
                owner.GetCameraState(ref cameraState);
            }

            public bool IsUserLookAllowed(CameraRigController cameraRigController)
            {
                // The player cannot turn the view during the entrance, but control is still
                // allowed below.
                return false;
            }

            public bool IsUserControlAllowed(CameraRigController cameraRigController)
            {
                return true;
            }

            public bool IsHudAllowed(CameraRigController cameraRigController)
            {
                return false;
            }
        }
    }
}
