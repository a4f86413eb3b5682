/*
 * Two child-name strings shared by the parts of the IceMirror class.
 */
namespace HakuMod.Survivors.Haku.Components
{
    public partial class IceMirror
    {
        private const string centerChild = "Center";
        private const string reflectionChild = "Reflection";
    }
}
