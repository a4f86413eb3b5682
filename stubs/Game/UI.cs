// Stand-in for RoR2's HUD pieces (RoR2.UI.HUD, SkillIcon, ContextManager, TooltipProvider, Glyphs,
// InputBindingDisplayController, MPEventSystem, MPEventSystemLocator) RoR2.PositionIndicator and the lobby SurvivorMannequinSlotController: a HUD object whose
// skill icons follow the local body's skills and whose context prompt shows its current interactable; no drawing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public LocalUser localUser;
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem { get; set; }
    }

    public static class Glyphs
    {
        private static readonly Dictionary<string, string> keyboard = new Dictionary<string, string>
        {
            ["PrimarySkill"] = "M1", ["SecondarySkill"] = "M2", ["UtilitySkill"] = "Shift", ["SpecialSkill"] = "R",
            ["Interact"] = "E", ["Jump"] = "Space", ["Sprint"] = "Ctrl", ["Equipment"] = "Q", ["Info"] = "Tab", ["Ping"] = "M3",
        };
        public static string GetGlyphString(MPEventSystemLocator eventSystemLocator, string actionName) =>
            GetGlyphString(eventSystemLocator ? eventSystemLocator.eventSystem : null, actionName);
        /// <summary>
        /// Ignores the event system and maps an action to a fixed keyboard key, or returns the
        /// action name itself (empty for null), where the game picks the glyph from the user's
        /// bound input.
        /// </summary>
        public static string GetGlyphString(MPEventSystem eventSystem, string actionName) =>
            actionName != null && keyboard.TryGetValue(actionName, out string key) ? key : actionName ?? "";
    }

    public class InputBindingDisplayController : MonoBehaviour
    {
        public string actionName;
        private MPEventSystemLocator locator;
        private TextMeshProUGUI text;
        private void Awake() { locator = GetComponentInParent<MPEventSystemLocator>(); text = GetComponent<TextMeshProUGUI>(); }
        private void Update() { if (text) text.text = Glyphs.GetGlyphString(locator, actionName); }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string bodyToken = "";
        public string overrideBodyText = "";
        public Color titleColor = Color.white;
    }

    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public Image iconImage;
        public RawImage cooldownRemapPanel;
        public TextMeshProUGUI cooldownText;
        public TextMeshProUGUI stockText;
        public GameObject isReadyPanelObject;
        public GameObject flashPanelObject;
        public TooltipProvider tooltipProvider;
        private bool wasReady;

        private void Update()
        {
            if (!targetSkill) return;
            if (tooltipProvider)
            {
                tooltipProvider.titleToken = targetSkill.skillNameToken;
                tooltipProvider.bodyToken = targetSkill.skillDescriptionToken;
            }
            if (iconImage) iconImage.sprite = targetSkill.icon;
            float remaining = targetSkill.cooldownRemaining;
            bool ready = targetSkill.IsReady();
            if (cooldownText)
            {
                cooldownText.text = remaining > 0f && targetSkill.stock <= 0 ? Mathf.CeilToInt(remaining).ToString() : "";
            }
            if (stockText) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
            if (isReadyPanelObject) isReadyPanelObject.SetActive(ready);
            if (flashPanelObject && ready && !wasReady) flashPanelObject.SetActive(true);
            wasReady = ready;
        }
    }

    public class ContextManager : MonoBehaviour
    {
        public HUD hud;
        public GameObject contextDisplay;
        public TextMeshProUGUI glyphTMP;
        public TextMeshProUGUI descriptionTMP;
        public GameObject inspectDisplay;
        private MPEventSystemLocator eventSystemLocator;

        private void Awake() => eventSystemLocator = GetComponent<MPEventSystemLocator>();

        private void Update() => global::On.RoR2.UI.ContextManager.Invoke(this, OrigUpdate);

        private static void OrigUpdate(ContextManager self)
        {
            string glyph = "", description = "";
            GameObject body = self.hud ? self.hud.targetBodyObject : null;
            InteractionDriver driver = body ? body.GetComponent<InteractionDriver>() : null;
            GameObject current = driver ? driver.currentInteractable : null;
            if (current)
            {
                foreach (MonoBehaviour behaviour in current.GetComponents<MonoBehaviour>())
                    if (behaviour is IInteractable interactable)
                    {
                        description = interactable.GetContextString(driver.interactor) ?? "";
                        glyph = Glyphs.GetGlyphString(self.eventSystemLocator, "Interact");
                        break;
                    }
            }
            bool show = description.Length > 0;
            if (self.glyphTMP) self.glyphTMP.text = glyph;
            if (self.descriptionTMP) self.descriptionTMP.text = description;
            if (self.contextDisplay && self.contextDisplay.activeSelf != show) self.contextDisplay.SetActive(show);
        }
    }

    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer;
        public GameObject mainUIPanel;
        public SkillIcon[] skillIcons = Array.Empty<SkillIcon>();
        public ContextManager contextManager;
        public LocalUser localUser;
        public CharacterMaster targetMaster;
        public GameObject targetBodyObject { get; set; }

        private void Awake() => global::On.RoR2.UI.HUD.Invoke(this, OrigAwake);
        private static void OrigAwake(HUD self) => instancesList.Add(self);
        private void OnDestroy() => instancesList.Remove(this);

        private void Update()
        {
            CharacterBody body = targetMaster ? targetMaster.GetBody() : null;
            targetBodyObject = body ? body.gameObject : null;
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            foreach (SkillIcon icon in skillIcons)
            {
                if (!icon) continue;
                icon.targetSkill = locator ? locator.GetSkill(icon.targetSkillSlot) : null;
                icon.playerCharacterMasterController = targetMaster ? targetMaster.GetComponent<PlayerCharacterMasterController>() : null;
            }
        }

        private static GameObject Ui(string name, Transform parent, Vector2 size, Vector3 localPosition)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.localPosition = localPosition;
            return go;
        }

        private static TextMeshProUGUI Text(string name, Transform parent) => Ui(name, parent, new Vector2(48f, 24f), Vector3.zero).AddComponent<TextMeshProUGUI>();

        internal static HUD Create(LocalUser user, CharacterMaster master)
        {
            GameObject root = Ui("HUDSimple", null, new Vector2(1920f, 1080f), Vector3.zero);
            root.SetActive(false);
            root.AddComponent<MPEventSystemLocator>().eventSystem = user.eventSystem;
            HUD hud = root.AddComponent<HUD>();
            hud.localUser = user; hud.targetMaster = master;
            hud.mainContainer = Ui("MainContainer", root.transform, new Vector2(1920f, 1080f), Vector3.zero);
            hud.mainUIPanel = Ui("MainUIArea", hud.mainContainer.transform, new Vector2(1920f, 1080f), Vector3.zero);
            GameObject bar = Ui("SkillIconContainer", hud.mainUIPanel.transform, new Vector2(360f, 80f), new Vector3(700f, -460f, 0f));
            var slots = new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special };
            string[] actions = { "PrimarySkill", "SecondarySkill", "UtilitySkill", "SpecialSkill" };
            hud.skillIcons = new SkillIcon[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                GameObject slot = Ui("Skill" + (i + 1) + "Root", bar.transform, new Vector2(80f, 80f), new Vector3(-135f + 90f * i, 0f, 0f));
                SkillIcon icon = slot.AddComponent<SkillIcon>();
                icon.targetSkillSlot = slots[i];
                icon.iconImage = Ui("IconPanel", slot.transform, new Vector2(64f, 64f), Vector3.zero).AddComponent<Image>();
                icon.cooldownRemapPanel = Ui("CooldownPanel", slot.transform, new Vector2(64f, 64f), Vector3.zero).AddComponent<RawImage>();
                icon.cooldownText = Text("CooldownText", slot.transform);
                icon.stockText = Text("StockText", slot.transform);
                icon.isReadyPanelObject = Ui("IsReadyPanel", slot.transform, new Vector2(64f, 64f), Vector3.zero);
                icon.flashPanelObject = Ui("SkillBackgroundPanel", slot.transform, new Vector2(64f, 64f), Vector3.zero);
                icon.flashPanelObject.SetActive(false);
                icon.tooltipProvider = slot.AddComponent<TooltipProvider>();
                TextMeshProUGUI key = Text("SkillKeyText", slot.transform);
                key.gameObject.AddComponent<InputBindingDisplayController>().actionName = actions[i];
                hud.skillIcons[i] = icon;
            }
            GameObject context = Ui("ContextNotification", hud.mainUIPanel.transform, new Vector2(400f, 40f), new Vector3(0f, -200f, 0f));
            context.AddComponent<MPEventSystemLocator>().eventSystem = user.eventSystem;
            ContextManager manager = context.AddComponent<ContextManager>();
            manager.hud = hud;
            manager.contextDisplay = Ui("ContextDisplay", context.transform, new Vector2(400f, 40f), Vector3.zero);
            manager.glyphTMP = Text("GlyphText", manager.contextDisplay.transform);
            manager.descriptionTMP = Text("DescriptionText", manager.contextDisplay.transform);
            manager.inspectDisplay = Ui("InspectDisplay", context.transform, new Vector2(400f, 40f), Vector3.zero);
            manager.inspectDisplay.SetActive(false);
            manager.contextDisplay.SetActive(false);
            hud.contextManager = manager;
            root.SetActive(true);
            return hud;
        }
    }
}

namespace RoR2
{
    public class PositionIndicator : MonoBehaviour
    {
        private static readonly List<PositionIndicator> instancesList = new List<PositionIndicator>();
        public Transform targetTransform;
        public GameObject insideViewObject;
        public GameObject outsideViewObject;
        public float yOffset;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        private void LateUpdate()
        {
            if (!targetTransform) { Destroy(gameObject); return; }
            transform.position = targetTransform.position + Vector3.up * yOffset;
        }
    }
}

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser { get; set; }
    }
}
