/*
 * Builds skin assets at runtime: a SkinDef that keeps its own copy of the renderer list and shows
 * or hides given objects, and a 128-pixel four-colour sprite that can serve as such a skin's icon.
 */
using RoR2;
using UnityEngine;

namespace HakuMod.Modules
{
    public static class Skins
    {
        // a skin that shows 'activate' and hides 'deactivate'
        public static SkinDef CreateSkinDef(string nameToken, Sprite icon, CharacterModel.RendererInfo[] rendererInfos,
            GameObject rootObject, GameObject[] activate, GameObject[] deactivate, UnlockableDef unlockable)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = nameToken;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.rootObject = rootObject;
            // Clone copies the RendererInfo structs, so later edits to the caller's array leave
            // the skin alone; the renderers and materials they point to stay shared.
            skin.rendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            skin.unlockableDef = unlockable;

            // Shown objects fill the first slots and hidden ones follow: 2 shown and 1 hidden give
            // slots 0–1 shown and slot 2 hidden.
            var activations = new SkinDef.GameObjectActivation[activate.Length + deactivate.Length];
            for (int i = 0; i < activate.Length; i++)
                activations[i] = new SkinDef.GameObjectActivation { gameObject = activate[i], shouldActivate = true };
            for (int i = 0; i < deactivate.Length; i++)
                activations[activate.Length + i] = new SkinDef.GameObjectActivation { gameObject = deactivate[i], shouldActivate = false };
            skin.gameObjectActivations = activations;
            return skin;
        }

        // the lobby's skin icon: four triangles meeting in the middle
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - (size - 1) / 2f, dy = y - (size - 1) / 2f;
                    // Texture rows count up from the bottom, so dy > 0 is the top. Pixel (127, 64)
                    // has dx 63.5 and dy 0.5, so it takes the right colour. Ties on a diagonal go
                    // to top or bottom.
                    Color c = Mathf.Abs(dy) >= Mathf.Abs(dx) ? (dy > 0 ? top : bottom) : (dx > 0 ? right : left);
                    texture.SetPixel(x, y, c);
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
