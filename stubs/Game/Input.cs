// Stand-in for RoR2's input and users (InputBankTest, PlayerCharacterMasterController, LocalUser, LocalUserManager,
// NetworkUser, UserProfile) and interaction (Interactor, InteractionDriver, IInteractable): the local player's buttons
// (GameHost.input) reach the body's input bank each fixed step; the current interactable is the usable one (not disabled) whose
// trigger collider the aim ray meets first, else the nearest within reach of the aim origin; interacting needs it available.
// Also Rewired, the game's input library, as far as a local user's pad: one gamepad whose D-pad up the host presses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        private Vector3 _aimDirection;
        public Vector3 aimDirection
        {
            get => _aimDirection == Vector3.zero ? transform.forward : _aimDirection;
            set => _aimDirection = value.normalized;
        }
        public Vector3 aimOrigin
        {
            get { CharacterBody body = GetComponent<CharacterBody>(); return body ? body.aimOrigin : transform.position; }
        }
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, activateEquipment, ping;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances = _instances.AsReadOnly();

        public NetworkUser networkUser { get; set; }
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;

        private void Awake() => master = GetComponent<CharacterMaster>();
        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);

        /// <summary>
        /// Input here comes from GameHost.input, and its move vector is taken as already in world
        /// space and only clamped to length one, whereas the game reads the local user's Rewired
        /// player and turns the stick into a direction relative to the camera.
        /// </summary>
        private void FixedUpdate()
        {
            if (!networkUser || !networkUser.isLocalPlayer) return;
            CharacterBody current = body;
            InputBankTest bank = current ? current.GetComponent<InputBankTest>() : null;
            if (!bank) return;
            PlayerInput input = GameHost.input;
            bool allowed = true;
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.viewer == networkUser && !rig.isControlAllowed) allowed = false;
            Vector3 move = allowed ? input.move : Vector3.zero;
            move.y = 0f;
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            if (input.aim != Vector3.zero) bank.aimDirection = input.aim;
            bank.skill1.PushState(allowed && input.primary);
            bank.skill2.PushState(allowed && input.secondary);
            bank.skill3.PushState(allowed && input.utility);
            bank.skill4.PushState(allowed && input.special);
            bank.interact.PushState(allowed && input.interact);
            bank.jump.PushState(allowed && input.jump);
            bank.sprint.PushState(allowed && input.sprint);
            // Equipment and ping are never pressed in this stub, unlike the game, which reads both
            // from the player's bound buttons.
            bank.activateEquipment.PushState(false);
            bank.ping.PushState(false);
        }
    }

    public class UserProfile
    {
        /// <summary>
        /// Unlocks here go only into this set and a printed line; the game's UserProfile records
        /// each granted unlockable in the profile's stat sheet.
        /// </summary>
        private readonly HashSet<string> achievements = new HashSet<string>();
        private readonly HashSet<string> unlockables = new HashSet<string>();

        public bool HasAchievement(string achievementName) => achievementName != null && achievements.Contains(achievementName);

        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (!achievements.Add(achievementName)) return;
            AchievementDef def = AchievementManager.GetAchievementDef(achievementName);
            UnlockableDef reward = def != null ? UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier) : null;
            if (reward) GrantUnlockable(reward);
            else if (def != null && !string.IsNullOrEmpty(def.unlockableRewardIdentifier))
                Debug.LogWarning($"Achievement {achievementName}: unlockable {def.unlockableRewardIdentifier} is not registered.");
        }

        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (unlockableDef && unlockables.Add(unlockableDef.cachedName)) GameHost.Print($"unlock {unlockableDef.cachedName}");
        }
    }

    public class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public MPEventSystem eventSystem;
        public Rewired.Player inputPlayer = new Rewired.Player();
        public PlayerCharacterMasterController cachedMasterController { get; set; }
        public CharacterMaster cachedMaster => cachedMasterController ? cachedMasterController.master : null;
        public CharacterBody cachedBody { get; private set; }
        public event Action onBodyChanged;
        public event Action onMasterChanged;

        internal void SetMaster(PlayerCharacterMasterController controller)
        {
            cachedMasterController = controller;
            onMasterChanged?.Invoke();
            RefreshBody();
        }

        internal void RefreshBody()
        {
            CharacterMaster master = cachedMaster;
            CharacterBody body = master ? master.GetBody() : null;
            if (!body) body = null;
            if (ReferenceEquals(body, cachedBody)) return;
            cachedBody = body;
            onBodyChanged?.Invoke();
        }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        internal static LocalUser AddUser(UserProfile profile)
        {
            var user = new LocalUser { id = localUsersList.Count + 1, userProfile = profile };
            localUsersList.Add(user);
            return user;
        }

        internal static void Refresh()
        {
            foreach (LocalUser user in localUsersList) user.RefreshBody();
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        public LocalUser localUser;
        /// <summary>
        /// Here a user counts as local exactly when a LocalUser is attached; in the game
        /// isLocalPlayer is UNET's NetworkBehaviour property, which follows network ownership.
        /// </summary>
        public bool isLocalPlayer => localUser != null;
        public PlayerCharacterMasterController masterController => localUser?.cachedMasterController;
        public CharacterMaster master => masterController ? masterController.master : null;
        public GameObject masterObject => master ? master.gameObject : null;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
        bool ShouldSpawnLesserInteractionRewards(Interactor activator);
        int GetInteractablePriority(Interactor activator);
    }

    public class Interactor : NetworkBehaviour
    {
        public float maxInteractionDistance = 3f;

        // As the game does: the first interactable trigger along the aim ray, else the best one whose collider
        // lies within the overlap radius; a collider stands for its EntityLocator's entity.
        public GameObject FindBestInteractableObject(Ray raycastRay, float maxRaycastDistance, Vector3 overlapPosition, float overlapRadius)
        {
            int mask = LayerIndex.pickups.mask;
            foreach (RaycastHit hit in Physics.RaycastAll(raycastRay, maxRaycastDistance, mask, QueryTriggerInteraction.Collide))
            {
                GameObject entity = EntityOf(hit.collider, out IInteractable interactable);
                if (entity && !interactable.ShouldIgnoreSpherecastForInteractibility(this)) return entity;
            }
            GameObject best = null;
            int bestPriority = int.MinValue;
            float bestDistance = float.MaxValue;
            foreach (Collider collider in Physics.OverlapSphere(overlapPosition, overlapRadius, mask, QueryTriggerInteraction.Collide))
            {
                GameObject entity = EntityOf(collider, out IInteractable interactable);
                if (!entity) continue;
                float distance = Vector3.Distance(overlapPosition, collider.transform.position);
                int priority = interactable.GetInteractablePriority(this);
                if (priority < bestPriority || (priority == bestPriority && distance >= bestDistance)) continue;
                best = entity; bestPriority = priority; bestDistance = distance;
            }
            return best;
        }

        private GameObject EntityOf(Collider collider, out IInteractable interactable)
        {
            interactable = null;
            EntityLocator locator = collider.GetComponent<EntityLocator>();
            GameObject entity = locator && locator.entity ? locator.entity : collider.gameObject;
            if (entity == gameObject) return null;
            foreach (MonoBehaviour behaviour in entity.GetComponents<MonoBehaviour>())
                if (behaviour is IInteractable found && behaviour.isActiveAndEnabled)
                {
                    interactable = found;
                    return found.GetInteractability(this) != Interactability.Disabled ? entity : null;
                }
            return null;
        }

        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (MonoBehaviour behaviour in interactableObject.GetComponents<MonoBehaviour>())
                if (behaviour is IInteractable interactable && behaviour.isActiveAndEnabled)
                {
                    if (interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
                    return;
                }
        }
    }

    public class InteractionDriver : MonoBehaviour
    {
        public Interactor interactor { get; private set; }
        public GameObject currentInteractable { get; private set; }
        private InputBankTest inputBank;
        private CharacterBody characterBody;
        private float interactableCooldown;

        private void Awake()
        {
            interactor = GetComponent<Interactor>();
            inputBank = GetComponent<InputBankTest>();
            characterBody = GetComponent<CharacterBody>();
        }

        public GameObject FindBestInteractableObject()
        {
            if (!interactor) return null;
            Ray aim = inputBank ? inputBank.GetAimRay() : new Ray(characterBody ? characterBody.corePosition : transform.position, transform.forward);
            return interactor.FindBestInteractableObject(aim, interactor.maxInteractionDistance, aim.origin, interactor.maxInteractionDistance);
        }

        private void FixedUpdate()
        {
            currentInteractable = FindBestInteractableObject();
            interactableCooldown -= Time.fixedDeltaTime;
            if (!inputBank || !interactor) return;
            if (inputBank.interact.justPressed || (inputBank.interact.down && interactableCooldown <= 0f))
            {
                interactableCooldown = 0.25f;
                interactor.AttemptInteraction(currentInteractable);
            }
        }
    }
}

namespace Rewired
{
    public class Player
    {
        public readonly ControllerHelper controllers = new ControllerHelper();

        public class ControllerHelper
        {
            /// <summary>
            /// This list always holds exactly one gamepad in this stub, unlike Rewired, where it
            /// lists only the joysticks assigned to the player and can be empty.
            /// </summary>
            public IList<Joystick> Joysticks { get; } = new List<Joystick> { new Joystick() };
        }
    }

    public interface IControllerTemplate { }
    public interface IGamepadTemplate : IControllerTemplate { IControllerTemplateDPad dPad { get; } }
    public interface IControllerTemplateDPad { IControllerTemplateButton up { get; } }
    public interface IControllerTemplateButton { bool value { get; } bool justPressed { get; } }

    // A standard gamepad, of which only the D-pad's up is read; a press counts from the next frame, as a key's does.
    public class Joystick : IGamepadTemplate, IControllerTemplateDPad, IControllerTemplateButton
    {
        private bool held;
        private int downFrame = -1;

        public T GetTemplate<T>() where T : IControllerTemplate => this is T template ? template : default;
        public IControllerTemplateDPad dPad => this;
        public IControllerTemplateButton up => this;
        public bool value => held;
        public bool justPressed => held && downFrame == Time.frameCount;

        internal void SetDPadUp(bool down)
        {
            if (down && !held) downFrame = Time.frameCount + 1;
            held = down;
        }
    }
}
