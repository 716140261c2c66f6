/*
 * Grades a played move by how far the engine's clamped score fell from before to after it, with
 * matching the engine's first choice, losing a mate and walking into mate handled first, and maps
 * each grade to its display name by enum order.
 */
namespace Chess.Engine
{
    /// <summary>着法评级：官（与引擎第一候选一样好）、优、良、中、差。</summary>
    public enum MoveGrade { Official, Excellent, Good, Fair, Poor }

    /// <summary>等级名与按局面分损失评级。</summary>
    public static class MoveGrades
    {
        public static string Name(MoveGrade grade) => Names[(int)grade];

        /// <summary>
        /// The order must follow MoveGrade, since Name indexes by the enum value.
        /// </summary>
        public static readonly string[] Names = { "官", "优", "良", "中", "差" };

        private static int Clamp(int s) => Math.Clamp(s, -1500, 1500);

        /// <summary>损失 = 走前分 − 走后分（均限幅 ±1500）；与首选一致归官；丢掉绝杀或走进被杀归差；
        /// 大优/大劣局面损失减半；损失>200=差，>80=中，>30=良，否则优。</summary>
        public static MoveGrade Grade(int before, int after, bool playedBest, out int loss)
        {
            const int MateThreshold = EngineScore.MateThreshold;
            // Before 300 and after 150 give a loss of 150; an improving move gives 0.
            loss = Math.Max(0, Clamp(before) - Clamp(after));
            if (playedBest) { loss = 0; return MoveGrade.Official; }      // 与引擎首选一致=「一样好」

            if (before >= MateThreshold && after < MateThreshold) return MoveGrade.Poor;    // 丢掉绝杀
            if (after <= -MateThreshold && before > -MateThreshold) return MoveGrade.Poor;  // 走进被将杀

            // 走后已大优或走前已大劣时损失只按一半算
            if (Clamp(after) >= 600 || Clamp(before) <= -600) loss /= 2;

            // Before 900 and after 650 give 250, halved to 125, so Fair; before 700 and after 450
            // give 250 unhalved, so Poor.
            if (loss > 200) return MoveGrade.Poor;
            return loss > 80 ? MoveGrade.Fair : loss > 30 ? MoveGrade.Good : MoveGrade.Excellent;
        }
    }
}
