using System.Linq;
using BepInEx.Configuration;
using HakuMod.Modules;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    // drives the dome skill: players cast it with its own key, AI-controlled bodies cast it in combat,
    // once it is ready and three mirrors are near
    public class DomeController : MonoBehaviour
    {
        public static ConfigEntry<KeyboardShortcut> key;
        public static Sprite icon;
        public static readonly Color color = new Color(0.62f, 0.9f, 1f);

        CharacterBody body;
        GenericSkill skill;
        SkillLocator skills;

        // shared with the HUD, which only has the body
        public static GenericSkill SkillOf(CharacterBody body)
        {
            // A null body, or one without this component, gives null rather than throwing.
            DomeController controller = body ? body.GetComponent<DomeController>() : null;
            // The HUD may ask before this body's first FixedUpdate, so the skill is looked up on
            // demand.
            if (controller && !controller.skill) controller.Find();
            return controller ? controller.skill : null;
        }

        public static int MirrorsNear(CharacterBody body)
        {
            return body ? IceMirror.Near(body.gameObject, body.corePosition, 40f) : 0;
        }

        public static bool CanCast(CharacterBody body)
        {
            GenericSkill dome = SkillOf(body);
            // Three mirrors within 40 units are required, and the dome cannot be cast from inside
            // a mirror.
            return dome && dome.IsReady() && MirrorsNear(body) >= 3 && !body.HasBuff(HakuBuffs.mirrorBuff);
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<SkillLocator>();
        }

        void Find()
        {
            skill = GetComponents<GenericSkill>().FirstOrDefault(s => s.skillName == "HakuDome");
        }

        void Update()
        {
            // key presses are read per frame
            if (!body || !body.hasEffectiveAuthority || !KeyPressed()) return;
            // CanCast looked up the skill through SkillOf, so skill is set whenever this line
            // runs.
            if (CanCast(body)) skill.ExecuteIfReady();
        }

        void FixedUpdate()
        {
            // The lookup repeats each tick until a skill named "HakuDome" exists on the body.
            if (!skill) Find();
            if (!skill || !skills || !skills.special) return;

            // follow the special's cooldown scaling, sped up by the dome's mastery
            skill.cooldownScale = skills.special.cooldownScale / DomeMastery.RechargeScale(body);
            skill.flatCooldownReduction = skills.special.flatCooldownReduction;

            // AI-controlled bodies cast it in combat while they have an enemy; players use the key
            CharacterMaster master = body ? body.master : null;
            // Player masters are excluded, since they cast with the key instead.
            if (master && !master.playerCharacterMasterController &&
                body.hasEffectiveAuthority && !body.outOfCombat && CanCast(body))
            {
                BaseAI ai = master.GetComponent<BaseAI>();
                // An AI without a living current enemy holds the cast even while in combat.
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject) skill.ExecuteIfReady();
            }
        }

        bool KeyPressed()
        {
            CharacterMaster master = body.master;
            PlayerCharacterMasterController player = master ? master.playerCharacterMasterController : null;
            LocalUser user = player && player.networkUser ? player.networkUser.localUser : null;
            // Only a body driven by a local user reads keys, so remote players and AI never cast
            // from here.
            if (user == null) return false;

            // Either the configured key or the D-pad binding counts as a press.
            if (!((key != null && Config.GetKeyPressed(key.Value)) || Config.DPadPressed(user, true))) return false;

            // do not cast over a selected UI element or the pause screen
            if (user.eventSystem && user.eventSystem.currentSelectedGameObject) return false;
            return !PauseManager.PauseScreenIsOpen();
        }

        // the configured key's label for the HUD
        public static string KeyText()
        {
            // Falls back to "X" as the label when no key is configured.
            return Config.KeyLabel(key != null ? key.Value.MainKey.ToString() : "X", true);
        }
    }
}
