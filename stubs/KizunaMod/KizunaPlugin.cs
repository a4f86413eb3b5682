// Stand-in for KizunaMod, the bond library (another mod): its plug-in class, so the loader sees the library
// that the mod depends on.
using BepInEx;

namespace KizunaMod
{
    [BepInPlugin("com.KizunaMod", "KizunaMod", "1.0.0")]
    public class KizunaPlugin : BaseUnityPlugin
    {
    }
}
