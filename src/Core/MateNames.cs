/*
 * Names the classical xiangqi checkmate pattern of a finished game, returning one of the names
 * listed in All, or null. Recognize first confirms that the side to move is mated after at least
 * one ply. It then builds a Scene that snapshots the board, the last move and its capture, the
 * pieces giving check, and the palace squares next to the king, each with the attackers that would
 * cover it if the king stepped there. Scene.Name tests the patterns in a fixed order and returns
 * the first that fits, so reordering the tests changes the name given to a position that fits
 * several.
 */
using System.Collections.Generic;
using System.Linq;

namespace Chess.Core;

/// <summary>Recognition of the classical mate patterns in a checkmated position,
/// judged from the mating move, the checking pieces and the attackers of the
/// squares the king could step to.</summary>
public static class MateNames
{
    /// <summary>
    /// One pattern: its name as Name returns it, an English rendering, and a short note on the
    /// pieces taking part.
    /// </summary>
    public sealed record Info(string Name, string English, string Pieces);

    /// <summary>
    /// Each string that Scene.Name can return appears as the Name of one entry here, so callers can
    /// look up its English text.
    /// </summary>
    public static readonly Info[] All =
    {
        new("双车错",       "Double Rook Mate",              "双车"),
        new("重炮",         "Double Cannon Mate",            "双炮"),
        new("马后炮",       "Horse-Back Cannon Mate",        "马、炮"),
        new("铁门栓",       "Iron Gate Mate",                "车、炮或兵"),
        new("卧槽马",       "Horse at the Nest",             "马"),
        new("挂角马",       "Corner Horse",                  "马"),
        new("八角马",       "Octagonal Horse",               "马"),
        new("钓鱼马",       "Fishing Horse",                 "马"),
        new("侧面虎",       "Side Tiger Horse",              "马"),
        new("双马饮泉",     "Two Horses at the Spring",      "双马"),
        new("天地炮",       "Heaven-and-Earth Cannons",      "双炮"),
        new("双杯献酒",     "Double Cup Offering",           "双炮配合"),
        new("二鬼拍门",     "Two Pawns at the Gate",         "双兵"),
        new("三子归边",     "Three Pieces on One Flank",     "多子配合"),
        new("大刀剜心",     "Dagger to the Heart",           "车等"),
        new("小刀剜心",     "Small Dagger to the Heart",     "多子配合"),
        new("海底捞月",     "Moon Fishing",                  "车炮等"),
        new("炮碾丹砂",     "Cannon Grinding Attack",        "车炮"),
        new("白脸将",       "Flying General",                "将、帅"),
        new("闷宫杀",       "Palace Smothered Mate",         "炮等"),
        new("闷杀",         "Smothered Mate",                "多种"),
        new("车马冷着",     "Rook-Horse Quiet Move",         "车马"),
        new("车炮冷着",     "Rook-Cannon Quiet Move",        "车炮"),
        new("夹车炮",       "Rook-Cannon Combination",       "车炮"),
        new("拔簧马",       "Spring Horse",                  "马及配合子"),
        new("三车闹士",     "Three-Rook Attack",             "双车、帅"),
        new("车炮抽杀",     "Rook-Cannon Discovered Attack", "车炮"),
        new("大胆穿心",     "Bold Central Breakthrough",     "多子配合"),
    };

    public static string? Recognize(Position pos)
    {
        // Mate means in check with no legal move. Stalemate and the start position with no last
        // move to inspect both yield null.
        if (pos.PlyCount == 0 || pos.HasLegalMove() || !pos.InCheck) return null;
        return new Scene(pos).Name();
    }

    private sealed class Scene
    {
        /// <summary>
        /// Everything the recognisers need is captured here, and Name only reads these fields.
        /// </summary>
        public Scene(Position pos)
        {
            // The board is copied so that the exit simulation below never touches the caller's
            // Position.
            for (int s = 0; s < Sq.Count; s++) _b[s] = pos[s];
            _def = pos.Side;
            // The side to move is the mated defender, and the attacker is the other side, found by
            // flipping the side value with XOR.
            _att = _def ^ 1;
            _king = pos.KingSquare(_def);
            _from = Mv.From(pos.LastMove);
            _to = Mv.To(pos.LastMove);
            // After the move, _to holds the piece that moved, so its type is read from there.
            _moved = (sbyte)Piece.TypeOf(_b[_to]);
            _captured = (sbyte)Piece.TypeOf(pos.LastCaptured);
            // This is set only with at least three plies of history and when GaveCheckPliesAgo(3)
            // reports no check. It gates the quiet-move patterns near the end of Name.
            _quietBefore = pos.PlyCount >= 3 && !pos.GaveCheckPliesAgo(3);
            _checkers = AttackersOf(_b, _king);

            // Exits are only the orthogonal neighbours of the king that lie inside the palace,
            // columns 3 to 5 on the defender's first three rows; diagonal squares are never
            // considered.
            int r = Sq.Row(_king), c = Sq.Col(_king);
            foreach (var (dr, dc) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                int rr = r + dr, cc = c + dc;
                if (!Sq.OnBoard(rr, cc) || cc < 3 || cc > 5 || Row(Sq.Make(rr, cc)) > 2) continue;
                int sq = Sq.Make(rr, cc);
                bool own = _b[sq] != 0 && Piece.SideOf(_b[sq]) == _def;
                // A square held by the defender's own piece is a blocked exit with an empty
                // attacker list, which the smothered patterns count.
                if (own) { _exits.Add((sq, true, new List<int>())); continue; }
                // For a free exit the king is moved there on a copy. Lifting it off its square
                // matters, because a rook checking along a line covers the square behind the king
                // only once the king has left. An attacker standing on the exit is overwritten, as
                // if captured.
                var b = (sbyte[])_b.Clone();
                b[sq] = b[_king]; b[_king] = Piece.Empty;
                _exits.Add((sq, false, AttackersOf(b, sq)));
            }
        }

        private readonly sbyte[] _b = new sbyte[Sq.Count];
        private readonly int _def, _att, _king, _from, _to;
        private readonly sbyte _moved, _captured;
        private readonly bool _quietBefore;
        private readonly List<int> _checkers;
        /// <summary>
        /// attackers holds the squares of the attacking pieces that cover the exit once the king stands there.
        /// </summary>
        private readonly List<(int sq, bool own, List<int> attackers)> _exits = new();

        // Rows measured from the defender's side.
        private int Row(int sq) => _def == Piece.Black ? Sq.Row(sq) : 9 - Sq.Row(sq);
        private static int Col(int sq) => Sq.Col(sq);
        private int Type(int sq) => Piece.TypeOf(_b[sq]);
        private bool IsAtt(int sq) => _b[sq] != Piece.Empty && Piece.SideOf(_b[sq]) == _att;
        private IEnumerable<int> Att(int type) => Enumerable.Range(0, Sq.Count).Where(s => IsAtt(s) && Type(s) == type);
        private bool Is(int sq, int type) => IsAtt(sq) && Type(sq) == type;

        /// <summary>
        /// Lists the occupied squares strictly between a and b, in order from a, or nothing when
        /// they share no row or column. Example: a and b on one file five rows apart, with one
        /// piece two rows from a, gives a one-item list.
        /// </summary>
        private List<int> Between(int a, int b)
        {
            var list = new List<int>();
            int ar = Sq.Row(a), ac = Sq.Col(a), br = Sq.Row(b), bc = Sq.Col(b);
            if (ar != br && ac != bc) return list;
            int dr = Math.Sign(br - ar), dc = Math.Sign(bc - ac);
            for (int r = ar + dr, c = ac + dc; r != br || c != bc; r += dr, c += dc)
                if (_b[Sq.Make(r, c)] != 0) list.Add(Sq.Make(r, c));
            return list;
        }

        private bool OnLine(int a, int b) => Sq.Row(a) == Sq.Row(b) || Sq.Col(a) == Sq.Col(b);

        /// <summary>
        /// Blocked exits carry empty attacker lists, so only free exits count.
        /// </summary>
        private int Controls(int piece) => _exits.Count(e => !e.own && e.attackers.Contains(piece));
        /// <summary>
        /// A piece takes part in the mate if it gives check or covers at least one free exit.
        /// </summary>
        private bool Involved(int piece) => _checkers.Contains(piece) || Controls(piece) > 0;

        // Pieces (and facing kings) attacking a square of this position.
        private List<int> AttackersOf(sbyte[] b, int sq)
        {
            var list = new List<int>();
            int r = Sq.Row(sq), c = Sq.Col(sq);
            foreach (var (dr, dc) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                // On each ray the first piece met, of either side, may be an attacking rook or, on
                // a file only, the attacking king. Anything beyond it needs a screen, so the
                // second piece counts only as an attacking cannon, and the ray stops there.
                bool jumped = false;
                for (int rr = r + dr, cc = c + dc; Sq.OnBoard(rr, cc); rr += dr, cc += dc)
                {
                    sbyte p = b[Sq.Make(rr, cc)];
                    if (p == 0) continue;
                    bool att = Piece.SideOf(p) == _att;
                    int t = Piece.TypeOf(p);
                    if (!jumped)
                    {
                        if (att && t == Piece.Rook) list.Add(Sq.Make(rr, cc));
                        // Requiring dc == 0 keeps the king to the same column, the facing-kings
                        // case.
                        if (att && t == Piece.King && dc == 0) list.Add(Sq.Make(rr, cc));
                        jumped = true;
                    }
                    else
                    {
                        if (att && t == Piece.Cannon) list.Add(Sq.Make(rr, cc));
                        break;
                    }
                }
            }
            // Each offset is a horse move ending on the target, so the horse would stand at the
            // target minus the offset.
            foreach (var (dr, dc) in new[] { (1, 2), (1, -2), (-1, 2), (-1, -2), (2, 1), (2, -1), (-2, 1), (-2, -1) })
            {
                int rr = r - dr, cc = c - dc;
                if (!Sq.OnBoard(rr, cc)) continue;
                sbyte p = b[Sq.Make(rr, cc)];
                if (p == 0 || Piece.SideOf(p) != _att || Piece.TypeOf(p) != Piece.Knight) continue;
                // The leg is the square next to the horse in the direction of its two-step. Target
                // (5,4) with offset (2,1) puts the horse at (3,3) and its leg at (4,3), which must
                // be empty.
                int mr = rr + (Math.Abs(dr) == 2 ? dr / 2 : 0), mc = cc + (Math.Abs(dc) == 2 ? dc / 2 : 0);
                if (b[Sq.Make(mr, mc)] == 0) list.Add(Sq.Make(rr, cc));
            }
            // A soldier one step behind the square, or beside it once across the river.
            int fwd = _att == Piece.Red ? -1 : 1;
            // For Red, fwd is -1, so a Red soldier on row r+1 attacks row r by stepping forward.
            if (Sq.OnBoard(r - fwd, c) && Pawn(b, Sq.Make(r - fwd, c))) list.Add(Sq.Make(r - fwd, c));
            foreach (int dc in new[] { -1, 1 })
            {
                if (!Sq.OnBoard(r, c + dc)) continue;
                int sqr = Sq.Make(r, c + dc);
                // Sideways attacks count only past the attacker's river: rows 0 to 4 for Red, 5 to
                // 9 for Black. The soldier shares the target's row, so testing r tests its own
                // row.
                if ((_att == Piece.Red ? r <= 4 : r >= 5) && Pawn(b, sqr)) list.Add(sqr);
            }
            return list;
        }

        private bool Pawn(sbyte[] b, int sq) => b[sq] != 0 && Piece.SideOf(b[sq]) == _att && Piece.TypeOf(b[sq]) == Piece.Pawn;

        /// <summary>
        /// A checking cannon has exactly one piece between it and the king, so this returns that
        /// screen; any other count gives null.
        /// </summary>
        private int? Screen(int cannon)
        {
            var between = Between(cannon, _king);
            return between.Count == 1 ? between[0] : null;
        }

        /// <summary>
        /// Rows come from Row, where 0 is the defender's back rank, and column 4 is the palace
        /// centre. The first matching test returns.
        /// </summary>
        public string? Name()
        {
            var cannons = Att(Piece.Cannon).ToList();
            var rooks = Att(Piece.Rook).ToList();
            var knights = Att(Piece.Knight).ToList();
            var pawns = Att(Piece.Pawn).ToList();
            var cannonCheckers = _checkers.Where(s => Is(s, Piece.Cannon)).ToList();
            var rookCheckers = _checkers.Where(s => Is(s, Piece.Rook)).ToList();
            var knightCheckers = _checkers.Where(s => Is(s, Piece.Knight)).ToList();
            int kingCol = Col(_king);

            // A checking piece has just taken an advisor on the palace centre. A soldier gives
            // Small Dagger. A rook gives Bold Central Breakthrough when an attacking cannon on the
            // centre file backs it with only attacker pieces between them, and Dagger otherwise.
            // Any other piece gives Bold Central Breakthrough.
            if (Row(_to) == 1 && Col(_to) == 4 && _captured == Piece.Advisor && _checkers.Contains(_to))
            {
                if (_moved == Piece.Pawn) return "小刀剜心";
                if (_moved == Piece.Rook)
                    return cannons.Any(c => Col(c) == 4 &&
                            Between(c, _to).All(s => s == _to || IsAtt(s))) ? "大胆穿心" : "大刀剜心";
                return "大胆穿心";
            }
            // At least two rooks take part, and some free exit is covered by the attacking king
            // alone.
            if (rooks.Count(Involved) >= 2 && _exits.Any(e => !e.own && e.attackers.Count == 1 && Is(e.attackers[0], Piece.King)))
                return "三车闹士";
            foreach (int cannon in cannonCheckers)
            {
                int? screen = Screen(cannon);
                if (screen is int sc && Is(sc, Piece.Cannon)) return "重炮";
            }
            // There are at least two cannons, one of them checking. One cannon sits on the king's
            // file behind some piece, and one sits on the king's row, which must also be the
            // defender's back rank.
            if (cannonCheckers.Count > 0 && cannons.Count >= 2 &&
                cannons.Any(c => Col(c) == kingCol && Between(c, _king).Count >= 1) &&
                cannons.Any(c => Row(c) == Row(_king) && Row(c) == 0))
                return "天地炮";
            foreach (int cannon in cannonCheckers)
            {
                int? screen = Screen(cannon);
                if (screen is int sc && Is(sc, Piece.Knight)) return "马后炮";
            }
            foreach (int cannon in cannonCheckers)
            {
                int? screen = Screen(cannon);
                // The screen is a rook that also gives check itself.
                if (screen is int sc && rookCheckers.Contains(sc)) return "夹车炮";
            }
            // A checking rook or soldier stands right beside the king on its row, with an
            // attacking cannon on the king's file behind at least one piece.
            if (_checkers.Any(s => (Is(s, Piece.Rook) || Is(s, Piece.Pawn)) && Row(s) == Row(_king) &&
                    Math.Abs(Col(s) - kingCol) == 1) &&
                cannons.Any(c => Col(c) == kingCol && Between(c, _king).Count >= 1))
                return "铁门栓";
            // The cannon that just moved stayed on the defender's back rank, took an advisor or
            // elephant there, and gives check.
            if (_moved == Piece.Cannon && _checkers.Contains(_to) && Row(_from) == 0 && Row(_to) == 0 &&
                (_captured == Piece.Advisor || _captured == Piece.Elephant))
                return "炮碾丹砂";
            foreach (int cannon in cannonCheckers)
            {
                var others = _exits.Where(e => !e.own).ToList();
                // At least one exit must be blocked and every free exit covered by this cannon
                // along a line. With no free exits All is true, so a fully blocked palace also
                // matches.
                if (_exits.Any(e => e.own) && others.All(e => e.attackers.Contains(cannon) && OnLine(cannon, e.sq)))
                    return "闷宫杀";
            }
            if (cannonCheckers.Count > 0 && cannons.Count(Involved) >= 2) return "双杯献酒";
            // A discovered check: a rook or cannon other than the moved piece checks along a line,
            // and the move's origin lies strictly between it and the king. A horse as the moved
            // piece gives Spring Horse.
            if (_checkers.Where(s => s != _to && (Is(s, Piece.Rook) || Is(s, Piece.Cannon)) &&
                    OnLine(s, _king) && OnLine(s, _from) && OnLine(_from, _king) &&
                    IsBetween(_from, s, _king)).ToList() is { Count: > 0 })
                return _moved == Piece.Knight ? "拔簧马" : "车炮抽杀";
            // Only the first checking horse is excluded when looking for a second horse that
            // covers an exit.
            if (knightCheckers.Count > 0 && knights.Count(k => k != knightCheckers[0] && Controls(k) > 0) > 0) return "双马饮泉";
            foreach (int k in knightCheckers)
            {
                // Checking horse positions: row 1 on column 2 or 6, or row 0 or 2 on column 3 or
                // 5.
                if (Row(k) == 1 && (Col(k) == 2 || Col(k) == 6)) return "卧槽马";
                if (Row(k) is 0 or 2 && (Col(k) == 3 || Col(k) == 5)) return "挂角马";
            }
            // Horses that cover an exit without checking: diagonally next to the king, or on
            // column 2 or 6 at row 2 or 3.
            foreach (int k in knights.Where(k => !_checkers.Contains(k) && Controls(k) > 0))
            {
                if (Math.Abs(Sq.Row(k) - Sq.Row(_king)) == 1 && Math.Abs(Col(k) - kingCol) == 1) return "八角马";
                if (Row(k) == 2 && (Col(k) == 2 || Col(k) == 6)) return "钓鱼马";
                if (Row(k) == 3 && (Col(k) == 2 || Col(k) == 6)) return "侧面虎";
            }
            // A checking rook on the king's file, nearer the defender's back rank than the king.
            if (rookCheckers.Any(r => Col(r) == kingCol && Row(r) < Row(_king))) return "海底捞月";
            if (rookCheckers.Count > 0 && rooks.Count(r => !_checkers.Contains(r) && Controls(r) > 0) > 0) return "双车错";
            // Soldiers on both palace side files within the defender's first three rows.
            if (pawns.Any(p => Row(p) <= 2 && Col(p) == 3) && pawns.Any(p => Row(p) <= 2 && Col(p) == 5)) return "二鬼拍门";
            // Three-Rook used this same exit test, so only positions with fewer than two rooks
            // taking part reach here.
            if (_exits.Any(e => !e.own && e.attackers.Count == 1 && Is(e.attackers[0], Piece.King))) return "白脸将";
            // At least one exit must exist, and every exit is blocked by the defender's own
            // pieces.
            if (_exits.Count > 0 && _exits.All(e => e.own)) return "闷杀";
            if (_quietBefore)
            {
                // A rook with a horse is tried before a rook with a cannon.
                bool ri = rooks.Any(Involved), ni = knights.Any(Involved);
                if (ri && ni) return "车马冷着";
                if (ri && cannons.Any(Involved)) return "车炮冷着";
            }
            // These are attacking rooks, cannons and horses on the defender's half. Three on
            // columns up to 3, or three from 5 up, make the flank pattern; the centre file counts
            // for neither.
            var onDefenderHalf = Enumerable.Range(0, Sq.Count)
                .Where(s => IsAtt(s) && Type(s) is Piece.Rook or Piece.Cannon or Piece.Knight && Row(s) <= 4).ToList();
            if (onDefenderHalf.Count(s => Col(s) <= 3) >= 3 || onDefenderHalf.Count(s => Col(s) >= 5) >= 3) return "三子归边";
            return null;
        }

        /// <summary>
        /// x must lie strictly between a and b on their shared row, or, when their rows differ, on
        /// a's column. The caller checks OnLine first.
        /// </summary>
        private static bool IsBetween(int x, int a, int b)
        {
            if (Sq.Row(a) == Sq.Row(b)) return Sq.Row(x) == Sq.Row(a) && Sq.Col(x) > Math.Min(Sq.Col(a), Sq.Col(b)) && Sq.Col(x) < Math.Max(Sq.Col(a), Sq.Col(b));
            return Sq.Col(x) == Sq.Col(a) && Sq.Row(x) > Math.Min(Sq.Row(a), Sq.Row(b)) && Sq.Row(x) < Math.Max(Sq.Row(a), Sq.Row(b));
        }
    }
}
