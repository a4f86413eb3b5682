namespace HakuMod.Survivors.Haku.Bonds {

    /// <summary>The truth reflected: Haku's half plays as in the thousand reflections (the ring rises, the burst ends it).</summary>
    public class TruthReflectedHaku : ThousandReflectionsHaku {
    }
}
