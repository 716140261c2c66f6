/*
 * Summarises one side's graded moves in a single pass: grade tallies, poor moves, the worst and
 * slowest move, and winning chances. Chances are tracked by a flag recording whether the side
 * stood at least 300 ahead before each move. Grade points are then averaged into an accuracy and a
 * title.
 */
namespace Chess.Engine;

/// <summary>一方的一步棋：评级、损失、走前走后的评分（以这一方为正）和用时。</summary>
public sealed record ReportMove(MoveGrade Grade, int Loss, int Before, int After, long ThinkMs);

/// <summary>
/// 一方整盘棋的点评：准确率（官 100、优 90、良 70、中 40、差 0 的平均）、差着次数、
/// 赢棋机会（连续领先 3 兵以上的一段算一次；优势丢掉或没赢下来算错失）、最大失误与耗时最长的一步。
/// </summary>
public sealed class GameReport
{
    private const int ChanceScore = 300;
    private static readonly int[] GradeAccuracy = { 100, 90, 70, 40, 0 };

    public string Title { get; private set; } = "";
    public int Accuracy { get; private set; }
    public int Moves { get; private set; }
    public int Mistakes { get; private set; }
    public int Chances { get; private set; }
    public int MissedChances { get; private set; }
    public int[] GradeCounts { get; } = new int[5];
    /// <summary>最大失误（中、差里损失最大）的下标，没有为 -1。</summary>
    public int WorstIndex { get; private set; } = -1;
    /// <summary>用时最长一步的下标，没有用时记录为 -1。</summary>
    public int LongestIndex { get; private set; } = -1;

    public static GameReport Compute(IReadOnlyList<ReportMove> moves, bool won)
    {
        var r = new GameReport { Moves = moves.Count };
        bool wasAhead = false;
        for (int i = 0; i < moves.Count; i++)
        {
            var m = moves[i];
            r.GradeCounts[(int)m.Grade]++;
            if (m.Grade == MoveGrade.Poor) r.Mistakes++;
            // Comparing (Grade, Loss) tuples lets a worse grade beat a larger loss; on a tie the
            // earlier move stays.
            if (m.Grade >= MoveGrade.Fair && (r.WorstIndex < 0 || (m.Grade, m.Loss).CompareTo((moves[r.WorstIndex].Grade, moves[r.WorstIndex].Loss)) > 0))
                r.WorstIndex = i;
            if (m.ThinkMs > 0 && (r.LongestIndex < 0 || m.ThinkMs > moves[r.LongestIndex].ThinkMs))
                r.LongestIndex = i;

            bool ahead = m.Before >= ChanceScore;
            if (ahead && !wasAhead) r.Chances++;
            if (wasAhead && !ahead) r.MissedChances++;
            wasAhead = ahead;
        }
        // Being ahead at the end counts as missed only if the game was not won. For example,
        // Before scores of 350, 400, 200 and 320 in a lost game give 2 chances and 2 missed.
        if (wasAhead && !won) r.MissedChances++;

        // Math.Round rounds halves to even by default, so an average of 92.5 gives 92.
        r.Accuracy = moves.Count == 0 ? 0
            : (int)Math.Round(moves.Average(m => GradeAccuracy[(int)m.Grade]));
        r.Title = r.Accuracy >= 90 ? "妙手连珠"
            : r.Accuracy >= 80 ? "稳扎稳打"
            : r.Accuracy >= 65 ? "有攻有守"
            : r.Accuracy >= 50 ? "瑕瑜互见"
            : "失误频频";
        return r;
    }
}
