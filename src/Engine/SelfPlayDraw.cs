namespace Chess.Engine;

/// <summary>
/// 自对弈判和。
///
/// 三个规则：
///   · 局面重复且最近 6 个分数都在 ±60 以内 —— 局面循环，判和
///   · 40 半回合起连续 20 半回合没吃子且最近 20 个 |评|≤50 —— 双方均势，判和
///   · 连续 50 半回合没吃子且最近 50 个 |评|≤200 —— 谁也打不开僵局，判和
/// </summary>
public static class SelfPlayDraw
{
    public const int RepeatPlies = 6,
        RepeatScore = 60, EvenFromPly = 40, EvenPlies = 20, EvenScore = 50,
        StuckPlies = 50, StuckScore = 200;

    /// <summary>
    /// 和棋原因，无和则 null。
    /// recent 是最近的搜索分，quietPlies 是连续没吃子的半回合数。
    /// </summary>
    public static string? Judge(IReadOnlyList<int> recent, int ply, int quietPlies, bool repeated)
    {
        // Repetition alone is not enough: all of the last 6 scores must be within ±60. With fewer
        // than 6 scores recorded, Within returns false and no draw is declared.
        if (repeated && Within(recent, RepeatPlies, RepeatScore)) return "局面循环、形势均衡，判和";
        // All three conditions must hold, so before ply 40 even a long quiet stretch cannot end
        // the game by this rule.
        if (ply >= EvenFromPly && quietPlies >= EvenPlies && Within(recent, EvenPlies, EvenScore))
            return $"双方均势，{quietPlies / 2} 回合未吃子，判和";
        // The score window is looser than the even rule (200 against 50) but needs 50 quiet plies.
        // A quietPlies of 50 reports 25 moves, because integer division rounds down.
        if (quietPlies >= StuckPlies && Within(recent, StuckPlies, StuckScore))
            return $"{quietPlies / 2} 回合未吃子，谁也打不开局面，判和";
        return null;
    }

    private static bool Within(IReadOnlyList<int> recent, int n, int limit)
    {
        // Too short a history never counts as a draw, so early in a game every rule returns null.
        if (recent.Count < n) return false;
        for (int i = recent.Count - n; i < recent.Count; i++)
            if (Math.Abs(recent[i]) > limit) return false;
        return true;
    }
}
