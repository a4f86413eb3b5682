// Stand-in for RoR2's run flow (Run, Stage, RuleBook, DifficultyIndex/DifficultyDef/DifficultyCatalog, GameEndingDef,
// RunReport), the application object (RoR2Application), PauseManager and Chat: a run on one flat stage, the game's
// difficulty curve, and game over raised to server and client listeners.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }

    public class DifficultyDef
    {
        public readonly float scalingValue;
        public readonly string nameToken;
        public readonly bool countsAsHardMode;
        internal DifficultyDef(float scalingValue, string nameToken, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue; this.nameToken = nameToken; this.countsAsHardMode = countsAsHardMode;
        }
    }

    public static class DifficultyCatalog
    {
        private static readonly DifficultyDef[] difficultyDefs = Build();
        private static DifficultyDef[] Build()
        {
            var defs = new DifficultyDef[(int)DifficultyIndex.Count];
            defs[0] = new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", false);
            defs[1] = new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", false);
            defs[2] = new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", true);
            for (int i = 1; i <= 8; i++) defs[2 + i] = new DifficultyDef(3f, $"ECLIPSE_{i}_NAME", true);
            return defs;
        }
        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) =>
            difficultyIndex >= 0 && difficultyIndex < DifficultyIndex.Count ? difficultyDefs[(int)difficultyIndex] : null;
    }

    public class RuleBook
    {
        internal DifficultyIndex difficulty = DifficultyIndex.Normal;
        public DifficultyIndex FindDifficulty() => difficulty;
    }

    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
        public string endingTextToken;
        public bool isWin;
        public uint lunarCoinReward;
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public RuleBook ruleBook;
        /// <summary>
        /// Keeps only the ending and the rule book, while the game's report also records each
        /// player's info and stats.
        /// </summary>
        public static RunReport Generate(Run run, GameEndingDef gameEnding) =>
            new RunReport { gameEnding = gameEnding, ruleBook = run.ruleBook };
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public RuleBook ruleBook = new RuleBook();
        public DifficultyIndex selectedDifficulty { get => ruleBook.FindDifficulty(); set => ruleBook.difficulty = value; }
        public float difficultyCoefficient { get; private set; } = 1f;
        public int stageClearCount;
        public int participatingPlayerCount => Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
        public bool isGameOverServer { get; private set; }
        private float runStopwatch;

        private void Awake() => instance = this;
        private void Start()
        {
            RecalculateDifficultyCoefficent();
            onRunStartGlobal?.Invoke(this);
        }
        private void FixedUpdate()
        {
            if (!isGameOverServer) runStopwatch += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }


        public void RecalculateDifficultyCoefficent()
        {
            DifficultyDef def = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = def != null ? def.scalingValue : 1f;
            float minutes = Mathf.Floor(runStopwatch / 60f);
            float players = participatingPlayerCount;
            float perMinute = 0.0506f * scaling * Mathf.Pow(players, 0.2f);
            float stageFactor = Mathf.Pow(1.15f, stageClearCount);
            difficultyCoefficient = (0.7f + players * 0.3f + perMinute * minutes) * stageFactor;
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer || !gameEndingDef) return;
            isGameOverServer = true;
            onServerGameOver?.Invoke(this, gameEndingDef);
            // The client event fires at once on the same machine, while in the game it reaches
            // clients through a network call after the server ends the run.
            onClientGameOverGlobal?.Invoke(this, RunReport.Generate(this, gameEndingDef));
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;

        private void Awake() => instance = this;
        private void Start()
        {
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static event Action onUpdate;
        public static event Action onFixedUpdate;

        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        private void FixedUpdate()
        {
            LocalUserManager.Refresh();
            onFixedUpdate?.Invoke();
        }
        private void Update() => onUpdate?.Invoke();
    }

    public static class PauseManager
    {
        public static bool PauseScreenIsOpen() => false;
    }

    /// <summary>
    /// Empty in this stub, while the game's Chat provides the methods that add and broadcast chat
    /// messages.
    /// </summary>
    public static class Chat
    {
    }
}
