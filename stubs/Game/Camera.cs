// Stand-in for RoR2's camera rig (CameraRigController, CameraState, ICameraStateProvider) and FadeToBlackManager:
// the rig follows its viewer's body, or an override provider, blending between them; nothing is rendered.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
        public static CameraState Lerp(ref CameraState a, ref CameraState b, float t) => new CameraState
        {
            position = Vector3.Lerp(a.position, b.position, t),
            rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
            fov = Mathf.Lerp(a.fov, b.fov, t),
        };
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public Camera sceneCam;
        public bool enableFading = true;
        public float baseFov = 60f;
        public GameObject target { get; set; }
        public NetworkUser viewer { get; set; }
        public CameraState currentCameraState { get; set; }
        private CameraState lerpCameraState;
        private float lerpCameraTime = 1f;
        private float lerpCameraTimeScale = 1f;
        private ICameraStateProvider overrideCam;

        public bool hasOverride => Alive(overrideCam);
        public bool isControlAllowed => !hasOverride || overrideCam.IsUserControlAllowed(this);

        private static bool Alive(ICameraStateProvider provider) => provider != null && (!(provider is Object o) || o);

        private void Awake()
        {
            if (!sceneCam)
            {
                var camObject = new GameObject("Scene Camera");
                camObject.transform.SetParent(transform, false);
                sceneCam = camObject.AddComponent<Camera>();
            }
        }
        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        public bool IsOverrideCam(ICameraStateProvider cameraStateProvider) => overrideCam == cameraStateProvider;

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            if (newOverrideCam == overrideCam) return;
            overrideCam = newOverrideCam;
            lerpCameraState = currentCameraState;
            lerpCameraTime = 0f;
            lerpCameraTimeScale = lerpDuration > 0f ? 1f / lerpDuration : float.PositiveInfinity;
        }

        private void LateUpdate()
        {
            if (viewer)
            {
                CharacterBody body = viewer.GetCurrentBody();
                target = body ? body.gameObject : null;
            }
            if (overrideCam != null && !Alive(overrideCam)) SetOverrideCam(null);

            CameraState desired = currentCameraState;
            if (hasOverride) overrideCam.GetCameraState(this, ref desired);
            else if (target)
            {
                InputBankTest bank = target.GetComponent<InputBankTest>();
                Vector3 aim = bank ? bank.aimDirection : target.transform.forward;
                Vector3 pivot = target.transform.position + Vector3.up * 1.5f;
                // This fixed placement, 6 units back along the aim and 1 up from a pivot 1.5 units
                // above the body, stands in for the game's rig, which places the camera from the
                // body's camera parameters and the player's look input.
                desired.position = pivot - aim * 6f + Vector3.up * 1f;
                desired.rotation = Quaternion.LookRotation(aim);
                desired.fov = baseFov;
            }
            CameraState state = desired;
            if (lerpCameraTime < 1f)
            {
                lerpCameraTime = Mathf.Min(1f, lerpCameraTime + Time.deltaTime * lerpCameraTimeScale);
                state = CameraState.Lerp(ref lerpCameraState, ref desired, Mathf.SmoothStep(0f, 1f, lerpCameraTime));
            }
            currentCameraState = state;
            if (sceneCam) sceneCam.transform.SetPositionAndRotation(state.position, state.rotation);
        }
    }

    public class FadeToBlackManager : MonoBehaviour
    {
        private static float alpha;
        public static int fadeCount;
        public static float fadeDuration = 0.5f;

        private void Update()
        {
            float goal = fadeCount > 0 ? 1f : 0f;
            // Only the alpha value is tracked here and nothing is drawn, whereas the game's
            // FadeToBlackManager shows this alpha as a full-screen black overlay.
            alpha = Mathf.MoveTowards(alpha, goal, Time.unscaledDeltaTime / fadeDuration);
        }
    }
}
