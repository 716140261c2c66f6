/*
 * Scores a position for the side to move from the material-and-placement sum, optionally adding
 * clamped mobility, open-cannon and king-safety terms gathered in one scan of the board.
 */
using Chess.Core;

namespace Chess.Engine;

/// <summary>
/// 手写评估（不用 NNUE 时）：子力位置分 <see cref="Position.Material"/> 之外，再算车马的灵活度、
/// 空头炮和缺士象时的帅府安全。附加项限在 ±<see cref="MaxExtra"/> 以内，
/// 搜索的懒评估按子力分 ±400 截断才站得住。
/// </summary>
public static class Evaluator
{
    private const int MaxExtra = 300;
    private static readonly (int Dr, int Dc)[] Rays = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    /// <summary>马的八个落点与各自的马腿。</summary>
    private static readonly (int Dr, int Dc, int Lr, int Lc)[] Jumps =
        { (-2, -1, -1, 0), (-2, 1, -1, 0), (-1, -2, 0, -1), (-1, 2, 0, 1), (1, -2, 0, -1), (1, 2, 0, 1), (2, -1, 1, 0), (2, 1, 1, 0) };

    /// <summary>走子方视角的评分。</summary>
    public static int Evaluate(Position pos)
    {
        int red = pos.Material;
        // The clamp comes before the sign flip, so the extra terms shift the score by at most 300
        // either way.
        if (SearchOptions.EvalFeatures)
            red += Math.Clamp(Extra(pos), -MaxExtra, MaxExtra);
        return pos.Side == Piece.Red ? red : -red;
    }

    /// <summary>附加项，红方为正。</summary>
    private static int Extra(Position pos)
    {
        int score = 0;
        for (int sq = 0; sq < Sq.Count; sq++)
        {
            sbyte p = pos[sq];
            if (p == 0) continue;
            int side = Piece.SideOf(p), sign = side == Piece.Red ? 1 : -1;
            int r = Sq.Row(sq), c = Sq.Col(sq);
            switch (Piece.TypeOf(p))
            {
                case Piece.Rook:
                    // A rook earns 2 per empty square on each ray up to the first occupied square;
                    // four clear squares up and three sideways add 14.
                    foreach (var (dr, dc) in Rays)
                        for (int rr = r + dr, cc = c + dc; Sq.OnBoard(rr, cc) && pos[Sq.Make(rr, cc)] == 0; rr += dr, cc += dc)
                            score += 2 * sign;
                    break;
                case Piece.Knight:
                    foreach (var (dr, dc, lr, lc) in Jumps)
                    {
                        // A jump counts only if the landing square is on the board and the leg
                        // square beside the knight is empty. It then earns 4 when it lands on an
                        // empty or enemy square.
                        if (!Sq.OnBoard(r + dr, c + dc) || pos[Sq.Make(r + lr, c + lc)] != 0) continue;
                        sbyte target = pos[Sq.Make(r + dr, c + dc)];
                        if (target == 0 || Piece.SideOf(target) != side) score += 4 * sign;
                    }
                    break;
                case Piece.Cannon:
                    int king = pos.KingSquare(side ^ 1);
                    // Zero pieces between the cannon and the enemy king in its column is worth 30.
                    if (Sq.Col(king) == c && Between(pos, sq, king) == 0) score += 30 * sign;
                    break;
            }
        }
        // KingDanger penalises the side it is given, so Red's is subtracted and Black's added.
        return score - KingDanger(pos, Piece.Red) + KingDanger(pos, Piece.Black);
    }

    /// <summary>缺士象的一方，对方攻子越多越危险。</summary>
    private static int KingDanger(Position pos, int side)
    {
        int enemy = side ^ 1;
        int missing = 4 - pos.Count(Piece.Make(side, Piece.Advisor)) - pos.Count(Piece.Make(side, Piece.Elephant));
        int attackers = 2 * pos.Count(Piece.Make(enemy, Piece.Rook)) + pos.Count(Piece.Make(enemy, Piece.Knight))
                        + pos.Count(Piece.Make(enemy, Piece.Cannon));
        // For example, a side with both advisors gone facing two rooks, a knight and a cannon has
        // missing 2 and attackers 6, giving a danger of 36.
        return missing * attackers * 3;
    }

    /// <summary>同一列上两格之间的子数。</summary>
    private static int Between(Position pos, int a, int b)
    {
        int n = 0;
        // Starting one row past the smaller square and stepping by 9 visits only the squares
        // strictly between the two.
        for (int sq = Math.Min(a, b) + 9; sq < Math.Max(a, b); sq += 9)
            if (pos[sq] != 0) n++;
        return n;
    }
}
