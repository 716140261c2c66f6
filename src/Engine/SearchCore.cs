/*
 * Defines the records passed between engine and callers, namely progress info, final result and
 * search limits, along with the score constants for mate.
 */
namespace Chess.Engine
{
    /// <summary>搜索的单次信息（控制台 info 行的对应物）。</summary>
    public sealed record SearchInfo(int Depth, int Score, long Nodes, long ElapsedMs, int[] Pv);

    public sealed record SearchResult(int BestMove, int Score, int Depth, int[] Pv, long Nodes, int ThinkMs = 0);

    public readonly record struct SearchLimits(int Depth, int TimeMs, long Nodes = 0, bool AllowBook = true,
        int HumanTemperature = 0)
    {
        public static SearchLimits Infinite => new(0, 0, 0);
        /// <summary>
        /// Only when depth, time and nodes are all zero or negative; Infinite builds exactly that
        /// case.
        /// </summary>
        public bool IsInfinite => Depth <= 0 && TimeMs <= 0 && Nodes <= 0;
    }

    public static class EngineScore
    {
        public const int Mate = 30000;
        public const int MateThreshold = 29000;
        public const int Ban = 10000;

        /// <summary>
        /// MateInMoves turns mate distance into moves: 29995 gives (5 + 1) / 2 = 3, and -29996
        /// gives -2.
        /// </summary>
        public static bool IsMate(int score) => Math.Abs(score) >= MateThreshold;

        /// <summary>正数＝走棋方将杀几步，负数＝对方将杀几步。</summary>
        public static int MateInMoves(int score) => (Mate - Math.Abs(score) + 1) / 2 * Math.Sign(score);
    }
}
