// Stand-in for RoR2's effects (EffectManager, EffectData, EffectComponent, EffectDef, VFXAttributes, DestroyOnTimer,
// TemporaryVisualEffect, ShakeEmitter): effect prefabs are instantiated at the data's origin, rotation and scale; sounds
// are recorded through GameHost ("sound <event>"); nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }

    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public uint genericUInt;
        public short modelChildIndex = -1;
        private GameObject networkedObject;
        public GameObject rootObject { get; set; }

        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;

        public void SetChildLocatorTransformReference(GameObject rootObject, int childIndex) { this.rootObject = rootObject; modelChildIndex = (short)childIndex; }
        public Transform ResolveChildLocatorTransformReference()
        {
            if (!rootObject) return null;
            if (modelChildIndex < 0) return rootObject.transform;
            ModelLocator model = rootObject.GetComponent<ModelLocator>();
            ChildLocator locator = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : rootObject.GetComponent<ChildLocator>();
            return locator ? locator.FindChild(modelChildIndex) : null;
        }

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool positionAtReferencedTransform, parentToReferencedTransform, applyScale;
        public string soundName;

        private void Start()
        {
            if (effectData != null)
            {
                Transform referenced = effectData.ResolveChildLocatorTransformReference();
                if (referenced)
                {
                    if (positionAtReferencedTransform) transform.SetPositionAndRotation(referenced.position, referenced.rotation);
                    if (parentToReferencedTransform) transform.SetParent(referenced, true);
                }
                if (applyScale)
                {
                    transform.localScale = Vector3.one * effectData.scale;
                }
            }
            Util.PlaySound(soundName, gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > duration) Destroy(gameObject);
        }
    }

    public static class EffectManager
    {
        /// <summary>
        /// transmit is ignored, so the effect is only instantiated locally and never sent to
        /// clients as the game does when it is true.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = go.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj) return;
            ModelLocator model = obj.GetComponent<ModelLocator>();
            ChildLocator locator = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : null;
            int index = locator ? locator.FindChildIndex(muzzleName) : -1;
            Transform muzzle = locator ? locator.FindChild(index) : null;
            var data = new EffectData { origin = muzzle ? muzzle.position : obj.transform.position };
            if (muzzle) data.SetChildLocatorTransformReference(obj, index);
            SpawnEffect(effectPrefab, data, transmit);
        }

        /// <summary>
        /// transmit is ignored here as well, and no audio plays; only the event name is printed.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
            string eventName = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(soundEventIndex);
            if (!string.IsNullOrEmpty(eventName)) GameHost.Print($"sound {eventName}");
        }
    }

    public class TemporaryVisualEffect : MonoBehaviour
    {
        public enum VisualState { Enter, Exit }
        public float radius = 1f;
        public Transform parentTransform, visualTransform;
        public MonoBehaviour[] enterComponents = Array.Empty<MonoBehaviour>(), exitComponents = Array.Empty<MonoBehaviour>();
        public HealthComponent healthComponent;
        public VisualState visualState;
        private VisualState previousVisualState;

        private void Update()
        {
            if ((healthComponent && !healthComponent.alive) || !parentTransform) visualState = VisualState.Exit;
            if (parentTransform) transform.position = parentTransform.position;
            if (visualState == previousVisualState) return;
            previousVisualState = visualState;
            bool entering = visualState == VisualState.Enter;
            foreach (MonoBehaviour c in enterComponents) if (c) c.enabled = entering;
            foreach (MonoBehaviour c in exitComponents) if (c) c.enabled = !entering;
        }
    }

    public struct Wave { public float amplitude, frequency, cycleOffset; }

    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool amplitudeTimeDecay = true;

        /// <summary>
        /// The emitter has no update, so no camera shake is ever applied. The object only exists
        /// until it is destroyed after duration.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            ShakeEmitter shake = go.AddComponent<ShakeEmitter>();
            shake.wave = wave; shake.duration = duration; shake.radius = radius; shake.amplitudeTimeDecay = amplitudeTimeDecay;
            Destroy(go, duration);
            return shake;
        }
    }
}
