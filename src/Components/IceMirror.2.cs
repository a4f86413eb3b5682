namespace HakuMod.Survivors.Haku.Components
{
    public partial class IceMirror
    {
        private const string Centered = "Center";
        private const string Reflected = "Reflection";
    }
}
