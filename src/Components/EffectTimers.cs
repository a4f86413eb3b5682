using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using HakuMod.Modules;

namespace HakuMod.Survivors.Haku.Components
{
    // Fades a light out over its duration.
    public class LightFade : MonoBehaviour
    {
        public float duration = 0.3f;
        private Light lightSource;
        private float intensity;
        private float age;

        private void Awake()
        {
            lightSource = GetComponent<Light>();
            // Full intensity is captured once, so re-enabling from the pool restarts from it.
            intensity = lightSource ? lightSource.intensity : 0f;
        }

        private void OnEnable()
        {
            age = 0f;
            if (lightSource) lightSource.intensity = intensity;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // A zero duration divides to infinity or NaN; the clamp only bounds a finite result.
            if (lightSource) lightSource.intensity = intensity * Mathf.Clamp01(1f - age / duration);
        }

        // Adds a fade to every light in a prefab.
        public static void AddTo(GameObject prefab, float duration)
        {
            if (!prefab) return;
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
                light.gameObject.AddComponent<LightFade>().duration = duration;
        }
    }

    // Grows an object from a fraction of its size to full, after an
    // optional delay.
    public class ScaleIn : MonoBehaviour
    {
        public float duration = 0.2f;
        // The fraction of full size it starts at.
        public float startScale = 0.35f;
        // How long it waits before growing.
        public float delay;
        private Vector3 fullScale;
        private float age;

        private void Awake()
        {
            // Read in Awake, before any Apply, so the shrunken scale is never taken as full.
            fullScale = transform.localScale;
        }

        private void OnEnable()
        {
            age = 0f;
            Apply();
        }

        private void Update()
        {
            if (age >= duration + delay) return;
            age += Time.deltaTime;
            Apply();
        }

        private void Apply()
        {
            float portion = Mathf.Clamp01((age - delay) / duration);
            // Ease-out: at half time the size is already 75% of the way there.
            float eased = 1f - (1f - portion) * (1f - portion);
            transform.localScale = fullScale * Mathf.Lerp(startScale, 1f, eased);
        }
    }

    // Stops an effect's particles after a duration (the effect data's
    // genericFloat when it is set) and fades its lights out.
    public class LoopFor : MonoBehaviour
    {
        public float duration = 1f;
        private float age;
        private bool stopped;

        private void Start()
        {
            EffectComponent effect = GetComponent<EffectComponent>();
            // Runs in Start so the effect data is in place; zero or less keeps the field's value.
            if (effect && effect.effectData != null && effect.effectData.genericFloat > 0f) duration = effect.effectData.genericFloat;
        }

        // A pooled instance is enabled again for each use, so it starts its clock over.
        private void OnEnable()
        {
            age = 0f;
            stopped = false;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (stopped || age < duration) return;
            Stop();
        }

        // Public so an effect can be put out directly instead of on a clock.
        public void Stop()
        {
            stopped = true;
            // Stops emitting only; live particles die out naturally.
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>()) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (Light light in GetComponentsInChildren<Light>())
            {
                // A new fade starts at the light's current intensity.
                light.gameObject.AddComponent<LightFade>().duration = 0.5f;
            }
        }
    }
}
