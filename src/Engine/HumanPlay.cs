/*
 * Picks a root move by searching each legal move one ply shallower and scoring it from the root
 * side. It subtracts the loss-memory penalty, then samples the penalised values with softmax
 * weights.
 */
using Chess.Core;

namespace Chess.Engine;

/// <summary>
/// 拟人走棋（练气～元婴）：每个根着法各搜一遍，减去输棋记忆里对它的惩罚，
/// 再按温度做 softmax 抽样——温度越高，越常走出次优着。
/// </summary>
public static class HumanPlay
{
    public static SearchResult Choose(SearchEngine engine, Position root, int depth, int temperature, Random rng,
        CancellationToken token)
    {
        var legal = root.LegalMoves();
        // With no legal moves, returns no move and a mated score.
        if (legal.Count == 0) return new SearchResult(0, -EngineScore.Mate, 0, Array.Empty<int>(), 0);

        var scored = new List<(int Move, int Score, int Value)>();
        long nodes = 0;
        foreach (int move in legal)
        {
            // Cancellation is honoured only after one move is scored, so the sampling below always
            // has a candidate.
            if (token.IsCancellationRequested && scored.Count > 0) break;
            var after = root.Clone();
            after.MakeMove(move);
            int score;
            if (depth <= 1)
                score = -SearchEngine.QuiescenceScore(after);
            else
            {
                var res = engine.Search(after, depth - 1, long.MaxValue, token);
                score = -res.Score;
                nodes += res.Nodes;
            }
            scored.Add((move, score, score - LossMemory.Penalty(root.Hash, move)));
        }

        int best = scored.Max(s => s.Value);
        // Subtracting the best keeps every exponent at or below zero; at temperature 20, values
        // 100 and 80 weigh 1 and about 0.37.
        double[] weights = scored.Select(s => Math.Exp((s.Value - best) / (double)Math.Max(1, temperature))).ToArray();
        double roll = rng.NextDouble() * weights.Sum();
        // Walks the cumulative weights until the roll goes negative; rounding leftovers fall to
        // the last move.
        int pick = 0;
        while (pick < scored.Count - 1 && (roll -= weights[pick]) >= 0) pick++;

        var (chosen, chosenScore, _) = scored[pick];
        // The reported score excludes the penalty.
        return new SearchResult(chosen, chosenScore, depth, new[] { chosen }, nodes);
    }
}
