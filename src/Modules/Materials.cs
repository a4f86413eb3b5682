/*
 * Loads bundle materials and moves them onto the game's deferred standard shader. LoadMaterial
 * logs and returns null for a missing name; otherwise it hands the material to ToHopoo. ToHopoo
 * reads the Unity standard textures and colour, switches the shader and writes them back under the
 * new names, changing the loaded material itself. SetEmission then sets the emission colour and
 * power on a converted material.
 */
using UnityEngine;

namespace HakuMod.Modules
{
    public static class Materials
    {
        private const string hopooStandard = "Hopoo Games/Deferred/Standard";

        // a material from the bundle on the game's standard shader; null when the bundle lacks it
        public static Material LoadMaterial(AssetBundle bundle, string name)
        {
            Material material = bundle.LoadAsset<Material>(name);
            if (!material)
            {
                Log.ErrorAssetBundle(name, bundle.name);
                return null;
            }
            return ToHopoo(material);
        }

        // Moves the Unity standard properties onto the game's shader's names.
        private static Material ToHopoo(Material material)
        {
            Shader shader = Shader.Find(hopooStandard);
            // Without the shader, or when already converted, the material comes back unchanged, so
            // a second conversion does nothing.
            if (!shader || material.shader == shader) return material;

            // Read before the shader switch, because the new shader uses other property names;
            // missing properties give null or white.
            Texture main = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            Color color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            Texture normal = material.HasProperty("_BumpMap") ? material.GetTexture("_BumpMap") : null;
            Texture emission = material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;

            material.shader = shader;
            material.SetTexture("_MainTex", main);
            material.SetColor("_Color", color);
            if (normal) material.SetTexture("_NormalTex", normal);
            if (emission) material.SetTexture("_EmTex", emission);
            return material;
        }

        public static void SetEmission(Material material, float strength)
        {
            if (!material) return;
            material.SetColor("_EmColor", Color.white);
            material.SetFloat("_EmPower", strength);
        }
    }
}
