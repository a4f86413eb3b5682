using RoR2;
using UnityEngine;

namespace HakuMod.Modules
{
    public static class Asset
    {
        // a stock crosshair by its short name, e.g. "SimpleDot"
        public static GameObject LoadCrosshair(string name)
        {
            GameObject crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + name + "Crosshair");
            if (!crosshair) Log.Error($"stock crosshair {name} not found");
            return crosshair;
        }

        // an effect from the bundle, ready to spawn: it always has a DestroyOnTimer, VFXAttributes and
        // an EffectComponent, and its EffectDef is registered
        public static GameObject LoadEffect(AssetBundle bundle, string name, string soundName, bool parentToTransform)
        {
            GameObject effect = bundle.LoadAsset<GameObject>(name);
            if (!effect)
            {
                Log.ErrorAssetBundle(name, bundle.name);
                return null;
            }

            if (!effect.GetComponent<DestroyOnTimer>()) effect.AddComponent<DestroyOnTimer>().duration = 12f;
            if (!effect.GetComponent<VFXAttributes>()) effect.AddComponent<VFXAttributes>();

            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (!component) component = effect.AddComponent<EffectComponent>();
            component.applyScale = false;
            component.parentToReferencedTransform = parentToTransform;
            component.positionAtReferencedTransform = true;
            component.soundName = soundName;

            Content.CreateAndAddEffectDef(effect);
            return effect;
        }
    }
}
