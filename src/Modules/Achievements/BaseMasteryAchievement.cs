/*
 * Keeps a run-end listener attached only while the body requirement holds, since the
 * body-requirement callbacks add and remove it. On a winning game over it reads the run's
 * difficulty and grants when the scaling value reaches the coefficient.
 */
using RoR2;
using RoR2.Achievements;

namespace HakuMod.Modules.Achievements
{
    // Granted for winning a run as the body, at the difficulty's coefficient or above.
    public abstract class BaseMasteryAchievement : BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }
        public abstract float RequiredDifficultyCoefficient { get; }

        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex(RequiredCharacterBody);
        }

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Paired with the removal in OnBodyRequirementBroken, so a requirement that is met and
            // then broken leaves no handler attached.
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        private void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            if (runReport == null || !runReport.gameEnding || !runReport.gameEnding.isWin) return;
            // A null run argument falls back to the current run; with neither, nothing is granted.
            run = run ? run : Run.instance;
            if (!run) return;
            DifficultyDef difficulty = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
            // Equal values count: a coefficient of 3.0 is granted at a scaling value of 3.0.
            if (difficulty != null && difficulty.scalingValue >= RequiredDifficultyCoefficient) Grant();
        }
    }
}
