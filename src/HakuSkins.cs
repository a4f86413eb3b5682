/*
 * Builds the survivor's three skins from parts found through the model's ChildLocator and gives
 * the same array to the model's and the display's ModelSkinController. Each skin splits the body,
 * the optional mask and the three kimono pieces between two part lists, with Concat joining them.
 * A skin's position in that array is its skin index, which Masked and InKimono compare against.
 * DressCopy switches the same body and kimono parts on a copy.
 */
using HakuMod.Modules;
using System;
using UnityEngine;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;

namespace HakuMod.Survivors.Haku
{
    public static class HakuSkins
    {
        // The order here is the skin index.
        public static SkinDef[] skins;

        /// <summary>
        /// Must equal the masked skin's position in the array built in Init; kimonoIndex likewise
        /// matches the third entry.
        /// </summary>
        public const int maskedIndex = 1;
        public const int kimonoIndex = 2;

        /// <summary>
        /// Built from the consts below; as compile-time constants they can be used here even though
        /// they are declared later.
        /// </summary>
        private static readonly string[] kimonoParts = new string[] { KimonoHead, Kimono, KimonoPattern };

        public const string KimonoHead = "HakuSkinHead";
        public const string Kimono = "HakuSkinKimono";
        public const string KimonoPattern = "HakuSkinPattern";

        public static void Init(CharacterModel model, GameObject display, Sprite defaultIcon)
        {
            ChildLocator children = model.GetComponent<ChildLocator>();

            Transform maskTransform = children ? children.FindChild("HakuMask") : null;
            // With no mask child the mask list is empty, and every Concat below simply leaves it
            // out.
            GameObject[] maskParts = maskTransform ? new GameObject[] { maskTransform.gameObject } : new GameObject[0];
            GameObject bodyPart = children.FindChild("HakuBody").gameObject;

            // This local shadows the static name array, which the loop reads through the HakuSkins
            // prefix.
            GameObject[] kimonoParts = new GameObject[HakuSkins.kimonoParts.Length];

            for (int i = 0; i < HakuSkins.kimonoParts.Length; i++)
            {
                kimonoParts[i] = children.FindChild(HakuSkins.kimonoParts[i]).gameObject;
            }

            // The default skin lists the body in the first part array and the mask plus kimono
            // pieces in the second. The masked skin moves the mask into the first list, and the
            // kimono skin swaps body and kimono.
            SkinDef defaultSkin = Skins.CreateSkinDef("DEFAULT_SKIN",
                defaultIcon,
                model.baseRendererInfos,
                model.gameObject,
                new GameObject[] { bodyPart }, Concat(maskParts, kimonoParts), null);

            Sprite maskedIcon = Skins.CreateSkinIcon(
                new Color(0.93f, 0.93f, 0.90f),
                new Color(0.70f, 0.16f, 0.14f),
                new Color(0.16f, 0.27f, 0.22f),
                new Color(0.80f, 0.86f, 0.90f)
            );

            string maskedSkinName = "QUANENIA_HAKU_MASK_SKIN_NAME";
            SkinDef maskedSkin = Skins.CreateSkinDef(maskedSkinName,
                maskedIcon,
                model.baseRendererInfos,
                model.gameObject,
                Concat(maskParts, bodyPart),
                kimonoParts,
                HakuMastery.Unlockable(maskedSkinName, maskedIcon));

            string kimonoSkinName = "QUANENIA_HAKU_KIMONO_SKIN_NAME";
            Sprite kimonoIcon = Skins.CreateSkinIcon(
                new Color(0.90f, 0.80f, 0.82f),
                new Color(0.45f, 0.24f, 0.36f),
                new Color(0.78f, 0.44f, 0.44f),
                new Color(0.12f, 0.12f, 0.13f)
            );
            SkinDef kimonoSkin = Skins.CreateSkinDef(kimonoSkinName,
                kimonoIcon,
                model.baseRendererInfos,
                model.gameObject,
                kimonoParts,
                Concat(maskParts, bodyPart),
                HakuFalseSon.Unlockable(kimonoSkinName, kimonoIcon));

            skins = new SkinDef[] { defaultSkin, maskedSkin, kimonoSkin };

            model.gameObject.AddComponent<ModelSkinController>().skins = skins;

            // The display model gets the same skins.
            if (display)
            {
                ModelSkinController controller = display.GetComponent<ModelSkinController>();
                // A display that already has a controller keeps it and is only given the skins.
                if (!controller)
                {
                    controller = display.AddComponent<ModelSkinController>();
                }
                controller.skins = skins;
            }
        }

        public static bool Masked(CharacterBody body)
        {
            return body && body.skinIndex == maskedIndex;
        }

        public static bool InKimono(CharacterBody body)
        {
            return body && body.skinIndex == kimonoIndex;
        }

        /// <summary>
        /// GetComponent may find no CharacterBody, and the CharacterBody overload's own null check
        /// then returns false. For skinIndex 2, InKimono is true and Masked false; for 0, both are
        /// false.
        /// </summary>
        public static bool Masked(GameObject body)
        {
            return body && Masked(body.GetComponent<CharacterBody>());
        }

        public static bool InKimono(GameObject body)
        {
            return body && InKimono(body.GetComponent<CharacterBody>());
        }

        // Shows either the body or the kimono parts on a copy of the model.
        public static void DressCopy(ChildLocator children, bool kimono)
        {
            if (!children)
            {
                return;
            }
            // Only the body and kimono pieces change, and the mask is left as it is; missing
            // children are skipped rather than failing.
            Transform body = children.FindChild("HakuBody");
            if (body)
            {
                body.gameObject.SetActive(!kimono);
            }
            foreach (string part in kimonoParts)
            {
                Transform piece = children.FindChild(part);
                if (piece)
                {
                    piece.gameObject.SetActive(kimono);
                }
            }
        }

        internal static GameObject[] Concat(GameObject[] parts, params GameObject[] more)
        {
            // parts come first, then more; params lets Init pass a lone bodyPart, so one mask plus
            // the body gives a two-element array.
            GameObject[] all = new GameObject[parts.Length + more.Length];
            parts.CopyTo(all, 0);
            more.CopyTo(all, parts.Length);
            return all;
        }
    }
}
