/*
 * Hooks the context manager's per-frame update. When the HUD's target has the mirror buff and its
 * "Body" machine is in InMirror, Show writes its own glyph and text and the stock update is
 * skipped. Otherwise the stock update runs, and it also runs when Show throws, after the error is
 * logged.
 */
using System;
using HakuMod.Survivors.Haku.SkillStates;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    // while the body rides a mirror, the interaction prompt shows how to aim, travel and leave
    public static class MirrorPrompt
    {
        const string exit = "QUANENIA_HAKU_MIRROR_EXIT";

        public static void Init()
        {
            On.RoR2.UI.ContextManager.Update += (orig, self) =>
            {
                bool shown = false;
                // A throw leaves shown false, so the stock prompt takes over instead of the hook
                // breaking the HUD.
                try { shown = Show(self); }
                catch (Exception e) { Log.Error("MirrorPrompt: " + e); }
                if (!shown) orig(self);
            };
        }

        static bool Show(ContextManager context)
        {
            GameObject target = context.hud ? context.hud.targetBodyObject : null;
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            if (!body || !HakuBuffs.mirrorBuff || !body.HasBuff(HakuBuffs.mirrorBuff)) return false;
            // Without all three UI parts there is nowhere to write, so the stock prompt is shown
            // instead.
            if (!context.glyphTMP || !context.descriptionTMP || !context.contextDisplay) return false;

            EntityStateMachine machine = EntityStateMachine.FindByCustomName(target, "Body");
            if (!machine || !(machine.state is InMirror)) return false;

            MirrorIndicator indicator = target.GetComponent<MirrorIndicator>();
            MPEventSystemLocator locator = context.GetComponent<MPEventSystemLocator>();
            // The exit hint is always appended, as three spaces, the Jump glyph and the localized
            // exit text.
            string exitLine = "   " + Glyph(locator, "Jump") + " " + Language.GetString(exit);

            // once aimed, the travel line with the utility key; before that, the aiming line
            string line = indicator && indicator.aimed ? "QUANENIA_HAKU_MIRROR_TRAVEL" : "QUANENIA_HAKU_MIRROR_AIM";

            if (!context.contextDisplay.activeSelf) context.contextDisplay.SetActive(true);

            // hide the inspect prompt so the two do not overlap
            if (context.inspectDisplay && context.inspectDisplay.activeSelf) context.inspectDisplay.SetActive(false);

            // Before aiming the glyph slot stays empty, so the description carries the only
            // binding shown.
            context.glyphTMP.text = indicator && indicator.aimed ? Glyph(locator, "UtilitySkill") : "";
            context.descriptionTMP.text = Language.GetString(line) + exitLine;
            return true;
        }

        static string Glyph(MPEventSystemLocator locator, string action)
        {
            // Without a locator, the raw action name such as "Jump" is shown inside the key
            // binding style.
            return "<style=cKeyBinding>" + (locator ? Glyphs.GetGlyphString(locator, action) : action) + "</style>";
        }
    }
}
