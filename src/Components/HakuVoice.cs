/*
 * Gives Haku spoken reactions in a run and in the character lobby. HakuVoice checks every frame
 * for death, for a sharp loss of health and, on the authority only, for the dome becoming
 * castable, and speaks each through StormVoice with its own cooldown. HakuLobbyVoice waits a
 * quarter second after its mannequin is enabled, then speaks once unless the mannequin belongs to
 * a non-local player, and hushes the voice when disabled.
 */
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using HakuMod.Modules;

namespace HakuMod.Survivors.Haku.Components
{
    public class HakuVoice : MonoBehaviour
    {
        /// <summary>
        /// A hurt line needs a loss of at least this fraction of full combined health between two
        /// frames.
        /// </summary>
        private const float heavyHit = 0.15f;
        private const float hurtCooldown = 4f;
        private const float readyCooldown = 30f;
        private const float settleTime = 5f;

        private CharacterBody body;
        private HealthComponent health;
        private float born;
        private float lastHealth;
        private bool wasReady;
        private bool wasAlive = true; // the death line plays once, from here
        private float lastHurt = -99f; // so the first hit speaks
        private float lastReady = -99f;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            health = GetComponent<HealthComponent>();
            born = Time.time;
            if (health) lastHealth = health.combinedHealth;
        }

        private void Update()
        {
            if (!body || !health || !wasAlive) return;
            if (!health.alive) { wasAlive = false; StormVoice.Say(gameObject, HakuVoiceLines.Death, 1f, true); return; }
            float now = Time.time;
            float currentHealth = health.combinedHealth;
            // Example: with 200 full combined health, a drop of 30 or more since the last frame
            // speaks. A slow drain never does, because lastHealth follows every frame.
            if (lastHealth - currentHealth >= heavyHit * health.fullCombinedHealth && now - lastHurt > hurtCooldown)
            {
                lastHurt = now;
                StormVoice.Say(gameObject, HakuVoiceLines.Hurt);
            }
            lastHealth = currentHealth;
            // Only the authority announces the dome being ready.
            if (!body.hasEffectiveAuthority) return;
            bool ready = DomeController.CanCast(body);
            // Speaks only on the frame the dome turns ready, not on the first five seconds after
            // spawn, and at most once every 30 seconds.
            if (now - born > settleTime && ready && !wasReady && now - lastReady > readyCooldown)
            {
                lastReady = now;
                StormVoice.Say(gameObject, HakuVoiceLines.DomeReady);
            }
            wasReady = ready;
        }
    }

    // One line for the character lobby (HakuVoiceLines.Lobby), spoken
    // once when this Haku's mannequin appears, unless the mannequin
    // belongs to another player.
    public class HakuLobbyVoice : MonoBehaviour
    {
        private const float delay = 0.25f;
        private float shownAt;
        private bool said;

        private void OnEnable()
        {
            shownAt = Time.unscaledTime;
            said = false;
        }

        private void OnDisable()
        {
            VoiceBox.Hush(gameObject);
        }

        private void Update()
        {
            // Unscaled time keeps the delay running while the game's time scale is zero.
            if (said || Time.unscaledTime - shownAt < delay) return;
            said = true;
            RoR2.SurvivorMannequins.SurvivorMannequinSlotController slot = GetComponentInParent<RoR2.SurvivorMannequins.SurvivorMannequinSlotController>();
            // A slot with no network user still speaks.
            if (slot && slot.networkUser && !slot.networkUser.isLocalPlayer) return;
            StormVoice.Say(gameObject, HakuVoiceLines.Lobby, 1f, true);
        }
    }
}
