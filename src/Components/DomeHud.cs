using HakuMod.Modules;
using RoR2;
using RoR2.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HakuMod.Survivors.Haku.Components
{
    // adds the dome's slot to the HUD's skill bar, copied from the special's icon and placed above it
    public class DomeHud : MonoBehaviour
    {
        const float slotGap = 0.75f; // how many icon heights above the top of the bar the slot's bottom sits
        const float countScale = 0.42f; // the mirror count is drawn at this fraction of the cooldown text's size

        static readonly Color unusableColor = new Color(0.45f, 0.45f, 0.45f);
        static readonly Color countColor = new Color(0.86f, 0.93f, 1f, 0.8f);
        /// <summary>
        /// Static so that Struck can be called without an instance; every HUD compares it against
        /// its own shownStruck.
        /// </summary>
        static float struckAt = -1f; // unscaled time of the last Struck call
        HUD hud;
        Transform panel;
        bool built;
        GameObject lastTarget;
        CharacterBody targetBody;

        readonly Vector3[] corners = new Vector3[4];
        RectTransform root;
        SkillIcon source;
        Image picture;
        RawImage sweep;
        TextMeshProUGUI cooldownText;
        TextMeshProUGUI keyText;
        GameObject readyPanel;
        GameObject flashPanel;
        TooltipProvider tooltip;
        Color cooldownColor;
        TextAlignmentOptions cooldownAlignment;
        float cooldownFontSize = -1f;
        bool wasUsable;
        bool primed;
        string key;
        /// <summary>
        /// The strike time this HUD last flashed for; a later strike time means a strike that has
        /// not been shown yet.
        /// </summary>
        float shownStruck = -1f;

        public static void Init()
        {
            // Each HUD gets its own slot, added after the stock Awake has run.
            On.RoR2.UI.HUD.Awake += (orig, self) => { orig(self); self.gameObject.AddComponent<DomeHud>().hud = self; };
        }

        // records a body whose slot should flash
        public static void Struck(GameObject body)
        {
            struckBy = body;
            struckAt = Time.unscaledTime;
        }

        void Update()
        {
            GameObject target = hud ? hud.targetBodyObject : null;
            if (target != lastTarget)
            {
                lastTarget = target;
                targetBody = target ? target.GetComponent<CharacterBody>() : null;
                // Priming takes the current usability as the baseline on the next pass, so a newly
                // shown target that is already usable does not chime.
                primed = false; // never chime for a state the target was already in when it shows up
            }

            GenericSkill dome = DomeController.SkillOf(targetBody);
            if (!dome)
            {
                if (root) root.gameObject.SetActive(false);
                return;
            }
            // Build retries every frame until the skill bar has at least four icons.
            if (!built && !Build()) return;
            root.gameObject.SetActive(true);
            // No slot is drawn until an active icon has a measurable height.
            if (!Place()) return;

            // one count drives both the shown number and the chime
            int mirrors = DomeController.MirrorsNear(targetBody);
            bool ready = dome.IsReady();
            // Ready alone is not enough to count as usable; at least three mirrors must also be
            // near.
            bool usable = ready && mirrors >= 3;

            // chime once on becoming usable, not while it stays so
            if (!primed) { primed = true; wasUsable = usable; }
            if (usable && !wasUsable)
            {
                if (flashPanel) flashPanel.SetActive(true);
                Util.PlaySound("Play_UI_cooldownRefresh", RoR2Application.instance.gameObject);
            }
            wasUsable = usable;

            // A strike recorded for a different body is ignored and stays unshown until this HUD
            // shows that body.
            if (struckAt > shownStruck && struckBy == target)
            {   // a fresh strike for this target flashes the slot
                shownStruck = struckAt;
                if (flashPanel)
                {   // toggle to restart the flash
                    flashPanel.SetActive(false);
                    flashPanel.SetActive(true);
                }
            }

            SetKey(DomeController.KeyText() + DomeMastery.HudSuffix(targetBody));

            // the tooltip body follows the mastery
            if (tooltip) tooltip.overrideBodyText = DomeMastery.Tooltip(targetBody);

            // greyed out while not usable
            picture.enabled = true;
            picture.sprite = DomeController.icon;
            picture.color = usable ? Color.white : unusableColor;

            if (readyPanel) readyPanel.SetActive(usable); // the bright backing every ready slot in the bar gets

            // wipe of the remaining cooldown, hidden the moment it is up
            float total = Mathf.Max(0.01f, dome.CalculateFinalRechargeInterval());
            // A ready skill counts as fully recharged even if cooldownRemaining has not reached
            // zero; the 0.01 floor keeps the division finite.
            float recharge = ready ? 1f : Mathf.Clamp01(1f - dome.cooldownRemaining / total);
            if (sweep)
            {
                sweep.enabled = recharge < 1f;
                sweep.color = new Color(1f, 1f, 1f, recharge);
            }

            // the countdown while recharging; once ready, the mirror count until three are near
            if (cooldownText)
            {
                bool count = ready && mirrors < 3;
                // The stock size, color and alignment are read before the first change, so the
                // countdown can return to them.
                if (cooldownFontSize < 0f)
                {   // cache the stock label once
                    cooldownFontSize = cooldownText.fontSize;
                    cooldownColor = cooldownText.color;
                    cooldownAlignment = cooldownText.alignment;
                }

                // the count is drawn smaller, tinted and at the bottom
                float size = count ? cooldownFontSize * countScale : cooldownFontSize;
                // The style is rewritten only when the size changes, which happens only when
                // switching between the count and the countdown.
                if (!Mathf.Approximately(cooldownText.fontSize, size))
                {
                    cooldownText.enableAutoSizing = false;
                    cooldownText.fontSize = size;
                    cooldownText.color = count ? countColor : cooldownColor;
                    cooldownText.alignment = count ? TextAlignmentOptions.Bottom : cooldownAlignment;
                }

                // For example, "2/3" when ready with two mirrors near; empty when usable, which
                // hides the text.
                cooldownText.text = !ready ? Mathf.CeilToInt(dome.cooldownRemaining).ToString()
                                  : count  ? mirrors + "/" + 3
                                           : "";
                cooldownText.enabled = cooldownText.text.Length > 0;
            }
        }

        static GameObject struckBy; // the body passed to Struck

        void SetKey(string text)
        {
            if (keyText && text != key) { key = text; keyText.text = text; }
        }

        bool Build()
        {
            SkillIcon[] icons = hud ? hud.skillIcons : null;
            // The special's icon at index 3 is copied, so the bar must have at least four icons.
            if (icons == null || icons.Length < 4 || !icons[0] || !icons[3]) return false;
            panel = IconsPanel(icons);
            if (!panel) return false;
            source = icons[3];

            // The copy is made under the special's own parent, so Place's local offsets line up
            // with the special's.
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
            copy.name = "HakuDomeSlot";

            // kept out of the bar's layout; Place positions it
            LayoutElement layout = copy.GetComponent<LayoutElement>();
            if (!layout) layout = copy.AddComponent<LayoutElement>();
            // Without this, the bar's layout group would pull the copy into the row.
            layout.ignoreLayout = true;

            SkillIcon theirs = copy.GetComponent<SkillIcon>();
            if (!theirs) { UnityEngine.Object.Destroy(copy); return false; }

            root = (RectTransform)copy.transform;
            picture = theirs.iconImage;
            sweep = theirs.cooldownRemapPanel;
            cooldownText = theirs.cooldownText;
            readyPanel = theirs.isReadyPanelObject;
            flashPanel = theirs.flashPanelObject;
            tooltip = theirs.tooltipProvider ? theirs.tooltipProvider : copy.GetComponentInChildren<TooltipProvider>(true);

            // no stock count on this slot
            if (theirs.stockText) theirs.stockText.gameObject.SetActive(false);
            // Clearing the target before destroying keeps the copied SkillIcon from updating the
            // slot this frame; the slot is driven from Update here.
            theirs.targetSkill = null;
            UnityEngine.Object.Destroy(theirs);

            // take the key label and stop the copied bindings from overwriting it
            foreach (InputBindingDisplayController glyphs in copy.GetComponentsInChildren<InputBindingDisplayController>(true))
            {
                // The first binding label found becomes the key text; every binding controller is
                // removed so it cannot overwrite the text.
                if (!keyText) keyText = glyphs.GetComponent<TextMeshProUGUI>();

                UnityEngine.Object.Destroy(glyphs);
            }

            if (!picture) return false;

            // the dome's own name and description for the hover window
            if (tooltip)
            {
                tooltip.titleToken = "QUANENIA_HAKU_DOME_NAME";
                tooltip.bodyToken = "QUANENIA_HAKU_DOME_DESCRIPTION";
                tooltip.titleColor = DomeController.color;
            }

            built = true;
            return true;
        }

        // the deepest transform holding every skill icon, so the slot lands among them
        static Transform IconsPanel(SkillIcon[] icons)
        {
            Transform found = icons[0].transform.parent;
            // Walks upward until every non-null icon is a descendant, and returns null if no
            // ancestor holds them all.
            while (found && !Array.TrueForAll(icons, icon => !icon || icon.transform.IsChildOf(found)))
                found = found.parent;
            return found;
        }

        // lines the slot up with the special's icon, above the top of the bar
        bool Place()
        {
            float top = float.MinValue;
            float height = 0f;
            foreach (SkillIcon icon in hud.skillIcons)
            {
                if (!icon || !icon.gameObject.activeInHierarchy) continue;
                PictureBounds(icon, panel, out Vector3 low, out Vector3 high);
                top = Mathf.Max(top, high.y);
                height = Mathf.Max(height, high.y - low.y);
            }
            // Zero height means no active icon was measured, so placement waits.
            if (height <= 0f) return false;

            // For example, with icons 100 tall whose top edge sits at y 50, the slot's bottom is
            // placed at y 125.
            float bottom = top + height * slotGap;
            Transform from = source.transform;
            Transform parent = from.parent;
            PictureBounds(source, panel, out Vector3 corner, out Vector3 _);
            // The offset is worked out in the parent's space and added to the special's own
            // position, which keeps the special's anchoring.
            Vector3 current = parent.InverseTransformPoint(panel.TransformPoint(corner));
            Vector3 wanted = parent.InverseTransformPoint(panel.TransformPoint(new Vector3(corner.x, bottom, corner.z)));
            root.localRotation = from.localRotation;
            root.localScale = from.localScale;
            root.localPosition = from.localPosition + (wanted - current);
            return true;
        }

        // where the artwork sits in the panel
        void PictureBounds(SkillIcon icon, Transform parent, out Vector3 bottomLeft, out Vector3 topRight)
        {
            (icon.iconImage ? icon.iconImage.rectTransform : (RectTransform)icon.transform).GetWorldCorners(corners);
            // GetWorldCorners gives corners in the order bottom-left, top-left, top-right,
            // bottom-right, so indices 0 and 2 are opposite corners.
            bottomLeft = parent.InverseTransformPoint(corners[0]);
            topRight = parent.InverseTransformPoint(corners[2]);
        }
    }
}
