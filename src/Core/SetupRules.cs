/*
 * Checks a hand-set board before play. One pass tallies pieces by side and type and flags pieces
 * standing off their allowed squares, and a second pass compares the tallies with MaxCount. Only
 * when each side has exactly one king does it build a Position to test for facing kings and for
 * the side not to move being in check. Every problem comes back as a readable message.
 */
namespace Chess.Core;

/// <summary>摆棋局面的合规检查：子数、九宫与象位、兵卒位置、将帅照面、不走棋一方被将。</summary>
public static class SetupRules
{
    static readonly int[] MaxCount = { 0, 1, 2, 2, 2, 2, 2, 5 };

    /// <summary>返回问题列表，空表示局面可用。side 为走子方。</summary>
    public static List<string> Validate(sbyte[] board, int side)
    {
        var problems = new List<string>();
        var count = new int[2, 8];
        for (int sq = 0; sq < Sq.Count; sq++)
        {
            sbyte pc = board[sq];
            if (pc == 0) continue;
            int s = Piece.SideOf(pc), t = Piece.TypeOf(pc);
            count[s, t]++;
            // 以本方底线为第 0 行、本方左手为第 0 列量位置。
            int row = s == Piece.Red ? 9 - Sq.Row(sq) : Sq.Row(sq);
            int col = Sq.Col(sq);
            // For example, a black pawn on board row 3, column 1 has own row 3 and an odd column,
            // so it fails: before the river, pawns may only stand on the even files.
            bool ok = t switch
            {
                Piece.King => row <= 2 && col is >= 3 and <= 5,
                Piece.Advisor => (row, col) is (0, 3) or (0, 5) or (1, 4) or (2, 3) or (2, 5),
                Piece.Elephant => (row, col) is (0, 2) or (0, 6) or (2, 0) or (2, 4) or (2, 8) or (4, 2) or (4, 6),
                Piece.Pawn => row >= 5 || (row >= 3 && col % 2 == 0),
                _ => true,
            };
            if (!ok) problems.Add($"{Piece.SideName(s)}{Name(s, t)}不能摆在{Place(sq)}");
        }
        for (int s = 0; s < 2; s++)
            for (int t = 1; t <= 7; t++)
            {
                if (t == Piece.King && count[s, t] == 0) problems.Add($"{Piece.SideName(s)}缺少{Name(s, t)}");
                else if (count[s, t] > MaxCount[t]) problems.Add($"{Piece.SideName(s)}{Name(s, t)}最多 {MaxCount[t]} 个，现有 {count[s, t]} 个");
            }
        // The king lookups below need one king per side, so a missing or extra king reports only
        // the count problems.
        if (count[0, Piece.King] != 1 || count[1, Piece.King] != 1) return problems;

        var pos = new Position(Position.BuildFen(board, side));
        int rk = pos.KingSquare(Piece.Red), bk = pos.KingSquare(Piece.Black);
        // Black's king has the smaller row, so the range covers only the rows strictly between the
        // kings. Adjacent kings give an empty range, which All treats as clear.
        if (Sq.Col(rk) == Sq.Col(bk) && Sq.Row(bk) < Sq.Row(rk) && Enumerable.Range(Sq.Row(bk) + 1, Sq.Row(rk) - Sq.Row(bk) - 1).All(r => board[Sq.Make(r, Sq.Col(rk))] == 0))
            problems.Add("将帅不能照面");
        else if (pos.IsInCheck(side ^ 1))
            problems.Add($"轮到{Piece.SideName(side)}走，{Piece.SideName(side ^ 1)}却正被将军");
        return problems;
    }

    /// <summary>
    /// The black cannon's character is swapped so both sides' cannons read the same in messages.
    /// </summary>
    static string Name(int side, int type) => Piece.NotationName(Piece.Make(side, type)).Replace('砲', '炮');

    // 格子的说法，如“第 3 行第 5 列”（从红方底线、红方左手数起）。
    static string Place(int sq) => $"第 {10 - Sq.Row(sq)} 行第 {Sq.Col(sq) + 1} 列";
}
