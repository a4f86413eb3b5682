// Stand-in host (not part of RoR2): GameHost boots the stand-in game once (application object, loader, content, language,
// achievements, console), starts runs on a flat stage with one local player, spawns characters, steps time, runs console
// commands and ends runs; Print carries what the game would show.
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public class PlayerInput
    {
        public bool primary, secondary, utility, special, interact, jump, sprint;
        public Vector3 move;
        public Vector3 aim;
    }

    public static class GameHost
    {
        public static event Action<string> onPrint;
        public static PlayerInput input = new PlayerInput();
        private static bool booted;
        private static LocalUser localUser;
        private static NetworkUser networkUser;
        private static GameObject[] contentBodies = Array.Empty<GameObject>();
        private static readonly List<GameObject> partnerBodies = new List<GameObject>();
        private static GameEndingDef mainEnding, standardLoss;

        public static void Print(string line) => onPrint?.Invoke(line);

        public static void Boot(string pluginFolder)
        {
            if (booted) return;
            booted = true;
            Application.logMessageReceived += (condition, stackTrace, type) => Print($"log {condition}");

            var app = new GameObject("RoR2Application");
            app.AddComponent<RoR2Application>();
            app.AddComponent<Console>();
            app.AddComponent<FadeToBlackManager>();
            mainEnding = Ending("MainEnding", true);
            standardLoss = Ending("StandardLoss", false);

            var userObject = new GameObject("NetworkUser");
            UnityEngine.Object.DontDestroyOnLoad(userObject);
            localUser = LocalUserManager.AddUser(new UserProfile());
            localUser.eventSystem = userObject.AddComponent<MPEventSystem>();
            localUser.eventSystem.localUser = localUser;
            networkUser = userObject.AddComponent<NetworkUser>();
            networkUser.localUser = localUser;
            localUser.currentNetworkUser = networkUser;

            BepInEx.Bootstrap.Chainloader.Start(pluginFolder);
            ContentManager.LoadContent();
            AchievementManager.CollectAchievementDefs();
            AchievementManager.InstallFor(localUser);
            Console.CollectCommands();
        }

        private static GameEndingDef Ending(string name, bool win)
        {
            var def = ScriptableObject.CreateInstance<GameEndingDef>();
            def.name = def.cachedName = name;
            def.isWin = win;
            def.endingTextToken = win ? "GAME_RESULT_WON" : "GAME_RESULT_LOST";
            return def;
        }

        internal static void RegisterContentBodies(GameObject[] bodies)
        {
            contentBodies = bodies;
            RefreshBodyCatalog();
        }

        private static void RefreshBodyCatalog()
        {
            var all = new List<GameObject>(contentBodies);
            foreach (GameObject partner in partnerBodies) if (partner && !all.Exists(b => b && b.name == partner.name)) all.Add(partner);
            BodyCatalog.SetBodyPrefabs(all.ToArray());
        }

        public static CharacterBody StartRun(string bodyName, DifficultyIndex difficulty = DifficultyIndex.Normal)
        {
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!bodyPrefab) throw new ArgumentException($"No body named {bodyName} in BodyCatalog.");
            EngineLoop.ClearScene();
            ResetInput();

            Run run = new GameObject("Run").AddComponent<Run>();
            run.selectedDifficulty = difficulty;
            new GameObject("Stage").AddComponent<Stage>();

            var masterObject = new GameObject("PlayerMaster");
            masterObject.SetActive(false);
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            PlayerCharacterMasterController controller = masterObject.AddComponent<PlayerCharacterMasterController>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            controller.networkUser = networkUser;
            masterObject.SetActive(true);

            CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            localUser.SetMaster(controller);

            CameraRigController rig = new GameObject("Main Camera").AddComponent<CameraRigController>();
            rig.viewer = networkUser;
            rig.target = body ? body.gameObject : null;
            HUD.Create(localUser, master);

            EngineLoop.Tick();
            localUser.RefreshBody();
            return master.GetBody();
        }

        private static void ResetInput()
        {
            input.primary = input.secondary = input.utility = input.special = input.interact = input.jump = input.sprint = false;
            input.move = Vector3.zero;
            input.aim = Vector3.zero;
        }

        public static CharacterBody Spawn(string name, Vector3 position, TeamIndex team)
        {
            GameObject masterPrefab = MasterCatalog.FindMasterPrefab(name);
            if (masterPrefab)
            {
                CharacterMaster master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
                master.teamIndex = team;
                return master.SpawnBody(position, Quaternion.identity);
            }
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(name);
            if (!bodyPrefab)
            {
                Debug.LogWarning($"Spawn: no master or body named {name}.");
                return null;
            }
            GameObject bodyObject = UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity);
            TeamComponent teamComponent = bodyObject.GetComponent<TeamComponent>();
            if (teamComponent) teamComponent.teamIndex = team;
            return bodyObject.GetComponent<CharacterBody>();
        }

        // A character played by a master of its own; with an owner, that master is the owner's minion.
        public static CharacterBody SpawnWithMaster(string bodyName, Vector3 position, TeamIndex team, CharacterMaster owner = null)
        {
            CharacterMaster master = new GameObject(bodyName + "Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            master.teamIndex = team;
            if (owner) master.gameObject.AddComponent<MinionOwnership>().ownerMaster = owner;
            return master.SpawnBody(position, Quaternion.identity);
        }

        public static void Wait(float seconds) => EngineLoop.Run(seconds);

        // the local user's gamepad: its D-pad up held or let go
        public static void SetDPadUp(bool down) => localUser.inputPlayer.controllers.Joysticks[0].SetDPadUp(down);

        public static void RunCommand(string line)
        {
            if (Console.instance) Console.instance.SubmitCmd(networkUser, line);
        }

        public static void WinRun() => EndRun(true);

        public static void EndRun(bool won)
        {
            if (Run.instance) Run.instance.BeginGameOver(won ? mainEnding : standardLoss);
        }

        public static CharacterBody CreatePartnerBody(string bodyName)
        {
            GameObject existing = BodyCatalog.FindBodyPrefab(bodyName);
            if (existing) return existing.GetComponent<CharacterBody>();
            GameObject stock = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!stock) throw new InvalidOperationException("The stock CommandoBody prefab is missing.");
            GameObject clone = R2API.PrefabAPI.InstantiateClone(stock, bodyName, false);
            partnerBodies.Add(clone);
            RefreshBodyCatalog();
            return clone.GetComponent<CharacterBody>();
        }
    }
}
