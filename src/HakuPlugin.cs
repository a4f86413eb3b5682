using System.IO;
using BepInEx;
using HakuMod.Modules;
using HakuMod.Survivors.Haku;

// Lets the game find [RegisterAchievement] and [ConCommand] in this assembly.
[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace HakuMod
{
    [BepInDependency(KizunaGUID)]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.damagetype")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.tempvisualeffect")]
    [BepInDependency("___riskofthunder.RoR2BepInExPack")]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class HakuPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.Quanenia.HakuMod";
        public const string NAME = "HakuMod";
        public const string VERSION = "1.0.0";
        // the bond library Haku's bond parts derive from
        public const string KizunaGUID = "com.KizunaMod";

        // the folder this plugin was loaded from: the asset bundle and the soundbanks sit beside the dll
        public static string folder;

        private void Awake()
        {
            Log.Init(Logger);
            Modules.Config.file = Config;
            string location = Info != null && !string.IsNullOrEmpty(Info.Location) ? Info.Location : typeof(HakuPlugin).Assembly.Location;
            folder = Path.GetDirectoryName(location);

            new HakuSurvivor().Initialize();
            // The guest states and the step-in hook; called once, here only.
            Survivors.Haku.Bonds.HakuGift.Init();

            Content.Register();
        }
    }
}
