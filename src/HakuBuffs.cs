/*
 * Registers Haku's four buffs with a shared ice-blue color and icons from the given bundle. The
 * in-mirror buff has no icon and is hidden. Each field stays null until Init runs, which is why
 * other code checks these fields before use.
 */
using HakuMod.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace HakuMod.Survivors.Haku
{
    /// <summary>
    ///     Haku's custom buffs.
    /// </summary>
    public static class HakuBuffs
    {
        public static BuffDef needleBuff, chillBuff, lockoutBuff, mirrorBuff;

        // a nice ice blue
        public static readonly Color ice = new(0.6f, 0.88f, 1f);

        public static void Init(AssetBundle assetBundle)
        {
            needleBuff = Content.CreateAndAddBuff("HakuIceNeedles", assetBundle.LoadAsset<Sprite>("texHakuPassiveIcon"),
                ice, true, false);
            chillBuff = Content.CreateAndAddBuff("HakuChill", assetBundle.LoadAsset<Sprite>("texHakuSecondaryIcon"), ice,
                false, true);
            lockoutBuff = Content.CreateAndAddBuff("HakuMirrorLockout", assetBundle.LoadAsset<Sprite>("texHakuUtilityIcon"), ice, 
                false, false);
            // Passing a null icon is acceptable here only because the buff is hidden immediately
            // after.
            mirrorBuff = Content.CreateAndAddBuff("HakuInMirror", null, ice, false, false);
            mirrorBuff.isHidden = true;
        }
    }
}
