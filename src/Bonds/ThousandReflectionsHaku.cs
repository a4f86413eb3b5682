namespace HakuMod.Survivors.Haku.Bonds {

    /// <summary>The thousand reflections. The ring of mirrors rises about the target, and the burst ends it.</summary>
    public class ThousandReflectionsHaku : HakuKizunaPart {

        public override void OnEnter() {
            base.OnEnter();
            if (combo == null) return;
            Arrive(Frame(combo["hakuSide"], -combo["standDistance"], 0f));
            RaiseRing(-1f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (combo == null) return;
            if (Passed("burst")) LastBurst(false);
        }
    }
}
