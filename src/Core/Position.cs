/*
 * Holds a xiangqi position as a 10x9 board stored row*9+col, with red pieces positive and black
 * negative. Alongside the board it keeps the side to move, a Zobrist hash, incremental material,
 * king squares, per-piece counts and a history stack of Entry records. LoadFen parses the board
 * and Recompute derives the hash, material, counts and kings from scratch. After that, MakeMove,
 * MakeNullMove and UnmakeMove keep those values current, each successful make pushing one Entry
 * that UnmakeMove pops. GenerateMoves yields pseudo-legal moves, and legality is decided by making
 * the move and testing IsInCheck. Checkers, ChasedBy and CanCaptureLegally briefly overwrite Side
 * to generate moves for either colour, and CheckRepetition replays a repeated cycle on a copy to
 * judge perpetual check or chase.
 */
using System.Text;

namespace Chess.Core;

/// <summary>
/// 中国象棋局面：棋盘、走子、着法生成与规则判定。
/// </summary>
public sealed class Position
{
    /// <summary>初始局面 FEN。</summary>
    public const string StartFen = "rnbakabnr/9/1c5c1/p1p1p1p1p/9/9/P1P1P1P1P/1C5C1/9/RNBAKABNR w - - 0 1";

    /// <summary>着法缓冲大小，也是历史栈的初始容量。</summary>
    public const int MaxMoves = 256;

    /// <summary>
    /// Board cells indexed row*9+col, row 0 being the first FEN rank; 0 is empty.
    /// </summary>
    readonly sbyte[] _board = new sbyte[Sq.Count];
    /// <summary>
    /// King square per side, or -1 when that side has no king, which makes IsInCheck report false.
    /// </summary>
    readonly int[] _king = new int[2];
    /// <summary>
    /// Piece counts indexed by piece code + 7, so signed codes map to slots 0..14.
    /// </summary>
    readonly int[] _count = new int[15];
    /// <summary>
    /// One Entry per made move, null moves included, popped by UnmakeMove.
    /// </summary>
    readonly List<Entry> _history = new(MaxMoves);

    /// <summary>本局起始行棋方。</summary>
    public int StartSide { get; private set; }

    /// <summary>开局局面的 FEN 步数（FEN 第 6 栏）。残局非从第 1 步起始，记谱须接续它才正确。</summary>
    public int StartFullmove { get; private set; } = 1;

    /// <summary>起始局面的 FEN。</summary>
    public string InitialFen { get; private set; } = StartFen;

    /// <summary>走子方：0 红 / 1 黑。</summary>
    public int Side { get; private set; }
    /// <summary>Zobrist 键。</summary>
    public ulong Hash { get; private set; }
    /// <summary>物质分，走子时增量更新，省去每次重估。</summary>
    public int Material { get; private set; }
    /// <summary>自上次吃子起的步数。</summary>
    public int HalfmoveClock { get; private set; }

    /// <summary>
    /// Counts null moves too, since they also push an Entry.
    /// </summary>
    public int PlyCount => _history.Count;

    /// <summary>
    /// Raw signed piece code at a square.
    /// </summary>
    public sbyte this[int sq] => _board[sq];
    /// <summary>
    /// Returns -1 when the side has no king on the board.
    /// </summary>
    public int KingSquare(int side) => _king[side];

    /// <summary>走子方是否被将。</summary>
    public bool InCheck => IsInCheck(Side);

    /// <summary>上一着是否将军。</summary>
    public bool LastMoveGaveCheck => _history.Count > 0 && _history[^1].GivesCheck;

    /// <summary>上一着吃掉的子（无则为 0）。</summary>
    public sbyte LastCaptured => _history.Count > 0 ? _history[^1].Captured : (sbyte)0;

    /// <summary>k 着之前的那一着是否将军。</summary>
    public bool GaveCheckPliesAgo(int k) => _history.Count >= k && _history[^k].GivesCheck;

    /// <summary>side 一方正在将对方老将的棋子所在格。</summary>
    public List<int> Checkers(int side)
    {
        // Collects the squares of side's pieces that attack the opposing king.
        var result = new List<int>();
        int kingSq = _king[side ^ 1];
        if (kingSq < 0) return result;
        // GenerateMoves always works for Side, so Side is swapped to the attacker here and put
        // back at the next step; moves are pseudo-legal, so a pinned checker still counts.
        int prev = Side;
        Side = side;
        Span<int> buf = stackalloc int[MaxMoves];
        // A move landing on the king square is a capture, so captures-only generation is enough.
        int n = GenerateMoves(buf, capturesOnly: true);
        Side = prev;
        for (int i = 0; i < n; i++)
            if (Mv.To(buf[i]) == kingSq && !result.Contains(Mv.From(buf[i])))
                result.Add(Mv.From(buf[i]));
        return result;
    }

    /// <summary>上一着（无则为 0）。</summary>
    public int LastMove => _history.Count > 0 ? _history[^1].Move : 0;

    /// <summary>当前步数：本局起点步数加上已走的回合。</summary>
    public int Fullmove => StartFullmove + (PlyCount + (StartSide == Piece.Black ? 1 : 0)) / 2;

    /// <summary>已走着法（不含空着）。</summary>
    public List<int> MoveHistory()
    {
        // Null moves are stored with Move 0 and are skipped here.
        var moves = new List<int>(_history.Count);
        foreach (var e in _history)
            if (e.Move != 0) moves.Add(e.Move);
        return moves;
    }

    public Position() : this(StartFen) {}

    public Position(string fen) => LoadFen(fen);

    /// <summary>复制局面。</summary>
    public Position Clone() => new(this);

    /// <summary>
    /// Entry is a struct, so AddRange copies each record by value and the new board array is filled
    /// by Array.Copy; the clone can make and unmake moves without disturbing this position, which
    /// ClassifyCycle depends on.
    /// </summary>
    Position(Position other)
    {
        Array.Copy(other._board, _board, Sq.Count);
        _king[0] = other._king[0];
        _king[1] = other._king[1];
        Array.Copy(other._count, _count, 15);
        _history.AddRange(other._history);
        Side = other.Side;
        StartSide = other.StartSide;
        StartFullmove = other.StartFullmove;
        InitialFen = other.InitialFen;
        Hash = other.Hash;
        Material = other.Material;
        HalfmoveClock = other.HalfmoveClock;
    }

    // Zobrist 随机数表。
    static readonly ulong[,] ZPiece = new ulong[15, Sq.Count];
    /// <summary>
    /// XORed into the hash whenever black is to move; MakeMove and MakeNullMove toggle it on every
    /// ply.
    /// </summary>
    static readonly ulong ZSide;
    static Position()
    {
        // 固定种子：每次运行得到相同的键。
        var rng = new Random(20261016);
        for (int i = 0; i < 15; i++)
            for (int s = 0; s < Sq.Count; s++)
                ZPiece[i, s] = NextUlong(rng);
        ZSide = NextUlong(rng);
    }

    /// <summary>
    /// Draws 8 random bytes and reads them as one 64-bit key.
    /// </summary>
    static ulong NextUlong(Random rng)
    {
        Span<byte> b = stackalloc byte[8];
        rng.NextBytes(b);
        return BitConverter.ToUInt64(b);
    }

    /// <summary>
    /// Throws FormatException on an empty string, a rank count other than 10, an unknown character
    /// or a rank that is not 9 columns wide.
    /// </summary>
    public void LoadFen(string fen)
    {
        var parts = fen.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) throw new FormatException("FEN 为空。");
        string[] rows = parts[0].Split('/');
        if (rows.Length != 10) throw new FormatException("FEN 必须有 10 行。");

        // Parses into a scratch array first, so a malformed FEN throws before the current board is
        // touched.
        var b = new sbyte[Sq.Count];
        for (int r = 0; r < 10; r++)
        {
            int c = 0;
            foreach (char ch in rows[r])
            {
                // Digits skip that many empty columns; a digit run that overshoots 9 is caught by
                // the width check after the loop.
                if (ch is >= '1' and <= '9') { c += ch - '0'; continue; }
                var p = Piece.FromFen(ch);
                if (p == 0) throw new FormatException($"FEN 中有无法识别的字符 '{ch}'。");
                if (c >= 9) throw new FormatException($"FEN 第 {r + 1} 行超过 9 列。");
                b[r * 9 + c++] = p;
            }
            if (c != 9) throw new FormatException($"FEN 第 {r + 1} 行不是 9 列。");
        }

        Array.Copy(b, _board, Sq.Count);
        // Only "b" (any case) selects black; a missing or other field means red.
        Side = parts.Length > 1 && parts[1].Equals("b", StringComparison.OrdinalIgnoreCase) ? Piece.Black : Piece.Red;
        StartSide = Side;
        // FEN 第 5/6 栏：半回合计数、步数。
        HalfmoveClock = parts.Length > 4 && int.TryParse(parts[4], out var hm) && hm >= 0 ? hm : 0;
        // Invalid or missing counters fall back to 0 and 1. Fullmove later adds (PlyCount, plus
        // one if black started) / 2, so a black-to-move FEN with move 5 reads 6 after one ply.
        StartFullmove = parts.Length > 5 && int.TryParse(parts[5], out var fm) && fm >= 1 ? fm : 1;
        // Old history refers to the previous board, so it is dropped before the derived state is
        // rebuilt.
        _history.Clear();
        Recompute();
        // Re-exported rather than stored as given, so InitialFen is in normalized form, for
        // example with fields 3 and 4 always "-".
        InitialFen = ToFen();
    }

    /// <summary>
    /// Rebuilds every derived value from _board and Side; it must run whenever the board is
    /// replaced wholesale.
    /// </summary>
    void Recompute()
    {
        _king[0] = _king[1] = -1;
        Array.Clear(_count);
        // Starts from ZSide for black so the hash matches what MakeMove's per-ply toggle would
        // produce.
        Hash = Side == Piece.Black ? ZSide : 0UL;
        Material = 0;
        for (int s = 0; s < Sq.Count; s++)
        {
            sbyte pc = _board[s];
            if (pc == 0) continue;
            Hash ^= ZPiece[pc + 7, s];
            _count[pc + 7]++;
            Material += Evaluation.Value(pc, s);
            // With several kings of one colour, the last one scanned wins.
            if (Piece.TypeOf(pc) == Piece.King) _king[Piece.SideOf(pc)] = s;
        }
    }

    /// <summary>导出 FEN（步数取本局起点 + 已走半着）。</summary>
    public string ToFen() => BuildFen(_board, Side, HalfmoveClock, Fullmove);

    /// <summary>把 10x9 棋盘写成 FEN。</summary>
    public static string BuildFen(sbyte[] board, int side, int halfmove = 0, int fullmove = 1)
    {
        // Runs of empty cells become a digit: a rank holding only a black rook in column 0 is
        // written "r8".
        var sb = new StringBuilder(96);
        for (int r = 0; r < 10; r++)
        {
            int empty = 0;
            for (int c = 0; c < 9; c++)
            {
                var pc = board[r * 9 + c];
                if (pc == 0) { empty++; continue; }
                if (empty > 0) { sb.Append(empty); empty = 0; }
                sb.Append(Piece.ToFen(pc));
            }
            if (empty > 0) sb.Append(empty);
            if (r < 9) sb.Append('/');
        }
        // Fields 3 and 4 are always written as "-".
        sb.Append(side == Piece.Red ? " w" : " b").Append(" - - ").Append(halfmove).Append(' ').Append(fullmove);
        return sb.ToString();
    }

    /// <summary>10x9 棋盘副本。</summary>
    public sbyte[] CopyBoard() => (sbyte[])_board.Clone();

    /// <summary>
    /// 走一着。走完后己方被将则撤回并返回 false。
    /// 可用 <see cref="IsLegal"/> 先校验。
    /// </summary>
    public bool MakeMove(int move)
    {
        // Does not check that the piece can actually make this move; IsLegal does that by matching
        // against GenerateMoves first.
        int f = Mv.From(move);
        int t = Mv.To(move);
        sbyte mover = _board[f];
        sbyte captured = _board[t];

        // Snapshots the hash and clock so UnmakeMove can restore them directly instead of undoing
        // the XORs.
        var entry = new Entry { Move = move, Captured = captured, HashBefore = Hash, HalfmoveBefore = HalfmoveClock };

        _board[t] = mover;
        _board[f] = Piece.Empty;
        // Removes the mover's key at the origin, adds it at the destination and flips the side key
        // in one step.
        Hash ^= ZPiece[mover + 7, f] ^ ZPiece[mover + 7, t] ^ ZSide;
        Material += Evaluation.Value(mover, t) - Evaluation.Value(mover, f);

        if (captured != 0)
        {
            // Takes the captured piece's key out of the destination square.
            Hash ^= ZPiece[captured + 7, t];
            // Only the captured piece's count changes; the mover's count is unaffected by moving.
            _count[captured + 7]--;
            Material -= Evaluation.Value(captured, t);
        }

        int who = Side;
        if (Piece.TypeOf(mover) == Piece.King) _king[who] = t;
        HalfmoveClock = captured == 0 ? HalfmoveClock + 1 : 0; // 吃子归零

        // Side flips before the self-check test, which works because IsInCheck takes the side
        // explicitly.
        Side ^= 1;
        // 合法性判定：走完后己方不能被将。
        if (IsInCheck(who))
        {
            // The entry is pushed first so UnmakeMove can pop it and restore the board, hash,
            // clock and side.
            _history.Add(entry);
            UnmakeMove();
            return false;
        }
        // After the flip, Side is the opponent, so this records whether the move attacks the
        // opposing king.
        entry.GivesCheck = IsInCheck(Side);
        _history.Add(entry);
        return true;
    }

    /// <summary>空着：只换走子方，配合 UnmakeMove 撤回。</summary>
    public void MakeNullMove()
    {
        // Captured stays 0 and GivesCheck false, and the halfmove clock is left unchanged.
        _history.Add(new Entry { Move = 0, HashBefore = Hash, HalfmoveBefore = HalfmoveClock });
        Hash ^= ZSide;
        Side ^= 1;
    }

    /// <summary>
    /// Requires a non-empty history.
    /// </summary>
    public void UnmakeMove()
    {
        var e = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        // Side is flipped back first, so Side is the mover when the king square is restored below.
        Side ^= 1;
        // Hash and clock come from the snapshot, so no reverse XOR is needed.
        Hash = e.HashBefore;
        HalfmoveClock = e.HalfmoveBefore;
        if (e.Move == 0) return; // 空着
        int f = Mv.From(e.Move);
        int t = Mv.To(e.Move);
        var pc = _board[t];
        _board[f] = pc;
        // Restores the captured piece, or 0 for an empty square.
        _board[t] = e.Captured;
        if (Piece.TypeOf(pc) == Piece.King) _king[Side] = f;
        // Reverses the mover's material change, then adds back the captured piece's value and
        // count.
        Material -= Evaluation.Value(pc, t) - Evaluation.Value(pc, f);
        if (e.Captured != 0)
        {
            Material += Evaluation.Value(e.Captured, t);
            _count[e.Captured + 7]++;
        }
    }

    /// <summary>指定一方（side）的老将是否被对方攻击。</summary>
    public bool IsInCheck(int side)
    {
        // A side without a king is never in check.
        int k = _king[side];
        return k >= 0 && IsKingAttacked(k, side ^ 1);
    }

    // 方向常量：上下左右 / 斜四方 / 马的落点与马腿。
    static readonly (int, int)[] Orth = { (-1, 0), (1, 0), (0, -1), (0, 1) };
    static readonly (int, int)[] Diag = { (-1, -1), (-1, 1), (1, -1), (1, 1) };
    /// <summary>
    /// Each entry is (row step, column step, leg row, leg column); the leg is one cell along the
    /// long axis, e.g. (-2,-1,-1,0) jumps two rows up and one column left, blocked by the cell one
    /// row up.
    /// </summary>
    static readonly (int, int, int, int)[] KnightMoves =
    {
        (-2, -1, -1, 0), (-2, 1, -1, 0), (2, -1, 1, 0), (2, 1, 1, 0),
        (-1, -2, 0, -1), (1, -2, 0, -1), (-1, 2, 0, 1), (1, 2, 0, 1),
    };

    // 某方的老将是否被 attacker 攻击（不按走子方）。
    bool IsKingAttacked(int sq, int attacker)
    {
        // The move generator keeps advisors inside their own palace and elephants on their own
        // half, so only rook, cannon, king, knight and pawn are scanned here.
        int r = sq / 9, c = sq % 9;
        // Sign of the attacker's piece codes: +1 for red, -1 for black.
        int dir = attacker == Piece.Red ? 1 : -1;
        sbyte rook = (sbyte)(dir * Piece.Rook), cannon = (sbyte)(dir * Piece.Cannon);
        sbyte knight = (sbyte)(dir * Piece.Knight), king = (sbyte)(dir * Piece.King), pawn = (sbyte)(dir * Piece.Pawn);
        // 车 / 炮 / 将帅 共用的直线扫描。
        foreach (var (dr, dc) in Orth)
        {
            // Walks outward from the king until the edge; the first piece met decides rook or
            // facing-king attacks, and the second decides cannon attacks.
            int rr = r + dr, cc = c + dc;
            bool jumped = false;
            while (Sq.OnBoard(rr, cc))
            {
                var p = _board[rr * 9 + cc];
                if (p != Piece.Empty)
                {
                    if (!jumped)
                    {
                        // dc == 0 limits the kings-facing test to the vertical scans, with no
                        // piece in between.
                        if (p == rook || (p == king && dc == 0)) return true; // 车；或将帅同列对面
                        jumped = true; // 首子（无论己方敌方，炮都得翻山）
                    }
                    else
                    {
                        if (p == cannon) return true; // 翻山见炮
                        // Anything beyond the second piece is screened off, so the scan for this
                        // direction ends.
                        break;
                    }
                }
                rr += dr; cc += dc;
            }
        }
        foreach (var (dr, dc, er, ec) in KnightMoves)
        {
            // Steps back from the target by the knight offset to find where an attacking knight
            // would stand.
            int fr = r - dr, fc = c - dc; // 马来源格
            if (!Sq.OnBoard(fr, fc) || _board[fr * 9 + fc] != knight) continue;
            // The leg is measured from the knight's square: for offset (-2,-1) a knight at
            // (r+2,c+1) is blocked by (r+1,c+1).
            int leg = (fr + er) * 9 + fc + ec; // 马腿格
            if (_board[leg] == Piece.Empty) return true;
        }
        // 兵/卒：正前一步；过河后横向一步。
        if (attacker == Piece.Red)
        {
            // A red pawn one row below (row r+1) attacks upward into row r.
            if (r + 1 <= 9 && _board[(r + 1) * 9 + c] == pawn) return true;
            // Red pawns move sideways only once across the river, rows 0..4; r is also the pawn's
            // row here.
            if (r <= 4 && ((c > 0 && _board[r * 9 + c - 1] == pawn) || (c < 8 && _board[r * 9 + c + 1] == pawn))) return true;
        }
        else
        {
            // A black pawn one row above attacks downward, and sideways only on rows 5..9.
            if (r - 1 >= 0 && _board[(r - 1) * 9 + c] == pawn) return true;
            if (r >= 5 && ((c > 0 && _board[r * 9 + c - 1] == pawn) || (c < 8 && _board[r * 9 + c + 1] == pawn))) return true;
        }
        return false;
    }

    // 某格是否被 attacker 攻击（不改变走子方、不动历史）。
    public bool IsSquareAttacked(int sq, int attacker)
    {
        // Unlike IsKingAttacked it also covers king adjacency, advisors and elephants, so it works
        // for any target square.
        int r = sq / 9, c = sq % 9;
        int dir = attacker == Piece.Red ? 1 : -1; // 攻方棋子符号：红 +1，黑 -1
        sbyte rook = (sbyte)(dir * Piece.Rook), cannon = (sbyte)(dir * Piece.Cannon);
        sbyte knight = (sbyte)(dir * Piece.Knight), pawn = (sbyte)(dir * Piece.Pawn);
        sbyte adv = (sbyte)(dir * Piece.Advisor), ele = (sbyte)(dir * Piece.Elephant);
        sbyte king = (sbyte)(dir * Piece.King);

        // 车 / 炮 / 将帅：上下左右直线扫描。
        foreach (var (dr, dc) in Orth)
        {
            // Same screened scan as IsKingAttacked, except a king counts only when directly
            // adjacent and the target lies in the attacker's palace.
            int rr = r + dr, cc = c + dc;
            bool jumped = false;
            while (Sq.OnBoard(rr, cc))
            {
                var p = _board[rr * 9 + cc];
                if (p != Piece.Empty)
                {
                    if (!jumped)
                    {
                        if (p == rook) return true; // 车走直线
                        // 将(帅)：九宫内一步正交邻接即威胁。
                        if (p == king && rr == r + dr && cc == c + dc && InPalace(attacker, r, c)) return true;
                        // Any first piece, either colour, can serve as the cannon's screen.
                        jumped = true; // 首子（无论己方敌方，炮都得翻山）
                    }
                    else
                    {
                        if (p == cannon) return true; // 翻山见炮
                        break;
                    }
                }
                rr += dr; cc += dc;
            }
        }
        // 马：日字落点 + 马腿格空。
        foreach (var (dr, dc, er, ec) in KnightMoves)
        {
            // Same reverse knight lookup as in IsKingAttacked.
            int fr = r - dr, fc = c - dc; // 马来源格
            if (!Sq.OnBoard(fr, fc) || _board[fr * 9 + fc] != knight) continue;
            int leg = (fr + er) * 9 + fc + ec; // 马腿格
            if (_board[leg] == Piece.Empty) return true;
        }
        // 兵/卒：正前一步；过河后横向一步。
        if (attacker == Piece.Red)
        {
            // Pawn rules match IsKingAttacked: forward from one row behind, sideways once past the
            // river.
            if (r + 1 <= 9 && _board[(r + 1) * 9 + c] == pawn) return true;
            if (r <= 4 && ((c > 0 && _board[r * 9 + c - 1] == pawn) || (c < 8 && _board[r * 9 + c + 1] == pawn))) return true;
        }
        else
        {
            if (r - 1 >= 0 && _board[(r - 1) * 9 + c] == pawn) return true;
            if (r >= 5 && ((c > 0 && _board[r * 9 + c - 1] == pawn) || (c < 8 && _board[r * 9 + c + 1] == pawn))) return true;
        }
        // 士/象：斜向偏移逐格比对。
        foreach (var (dr, dc) in Diag)
        {
            // An advisor attacks one diagonal step away, and only squares inside its own palace.
            int rr = r + dr, cc = c + dc;
            if (InPalace(attacker, r, c) && Sq.OnBoard(rr, cc) && _board[rr * 9 + cc] == adv) return true;
            // An elephant attacks two diagonal steps away, only on its own half, and only if the
            // eye cell (rr, cc) is empty.
            int r2 = r + 2 * dr, c2 = c + 2 * dc;
            if (OnOwnHalf(attacker, r) && Sq.OnBoard(r2, c2) && _board[r2 * 9 + c2] == ele && _board[rr * 9 + cc] == Piece.Empty) return true; // 象眼须空
        }
        return false;
    }

    // 将/士不出九宫、象不过河。
    static bool InPalace(int side, int r, int c) =>
        c is >= 3 and <= 5 && (side == Piece.Red ? r is >= 7 and <= 9 : r is >= 0 and <= 2);

    /// <summary>
    /// Red's half is rows 5..9, black's rows 0..4.
    /// </summary>
    static bool OnOwnHalf(int side, int r) => side == Piece.Red ? r >= 5 : r <= 4;

    /// <summary>生成当前走子方的伪合法着法(不过滤自将)。capturesOnly 只出吃子着(静态搜索用)。</summary>
    public int GenerateMoves(Span<int> moves, bool capturesOnly = false)
    {
        // Fills moves from index 0 and returns the count; every caller in this class passes a
        // MaxMoves-sized buffer.
        int n = 0;
        int s = Side;
        int dir = s == Piece.Red ? 1 : -1; // 己方棋子符号：红 +1，黑 -1
        for (int idx = 0; idx < Sq.Count; idx++)
        {
            var pc = _board[idx];
            // pc * dir <= 0 skips empty cells and the opponent's pieces.
            if (pc * dir <= 0) continue;
            int r = idx / 9, c = idx % 9;
            switch (Piece.TypeOf(pc))
            {
                // Kings step orthogonally inside their palace; the facing-kings capture is not
                // generated as a move.
                case Piece.King:
                    foreach (var (dr, dc) in Orth)
                    {
                        int rr = r + dr, cc = c + dc;
                        if (InPalace(s, rr, cc)) Add(moves, ref n, idx, rr * 9 + cc, dir, capturesOnly);
                    }
                    break;
                // Advisors step one diagonal inside the palace.
                case Piece.Advisor:
                    foreach (var (dr, dc) in Diag)
                    {
                        int rr = r + dr, cc = c + dc;
                        if (InPalace(s, rr, cc)) Add(moves, ref n, idx, rr * 9 + cc, dir, capturesOnly);
                    }
                    break;
                case Piece.Elephant:
                    foreach (var (dr, dc) in Diag)
                    {
                        int rr = r + dr * 2, cc = c + dc * 2;
                        // Elephants may not land across the river.
                        if (!Sq.OnBoard(rr, cc) || !OnOwnHalf(s, rr)) continue;
                        if (_board[(r + dr) * 9 + c + dc] != Piece.Empty) continue; // 塞象眼
                        Add(moves, ref n, idx, rr * 9 + cc, dir, capturesOnly);
                    }
                    break;
                // The leg test below is relative to the knight's own square.
                case Piece.Knight:
                    foreach (var (dr, dc, er, ec) in KnightMoves)
                    {
                        int rr = r + dr, cc = c + dc;
                        if (!Sq.OnBoard(rr, cc)) continue;
                        if (_board[(r + er) * 9 + c + ec] != Piece.Empty) continue; // 绊马腿
                        Add(moves, ref n, idx, rr * 9 + cc, dir, capturesOnly);
                    }
                    break;
                // Rook moves are written directly because the scan already knows whether each
                // target is empty, friendly or enemy.
                case Piece.Rook:
                    foreach (var (dr, dc) in Orth)
                    {
                        int rr = r + dr, cc = c + dc;
                        while (Sq.OnBoard(rr, cc))
                        {
                            int to = rr * 9 + cc;
                            var t = _board[to];
                            if (t == Piece.Empty)
                            {
                                if (!capturesOnly) moves[n++] = Mv.Make(idx, to);
                            }
                            else
                            {
                                // Captures only an enemy piece, and the ray stops at the first
                                // piece either way.
                                if (t * dir < 0) moves[n++] = Mv.Make(idx, to);
                                break;
                            }
                            rr += dr; cc += dc;
                        }
                    }
                    break;
                // Quiet moves are generated up to the first piece, which becomes the screen; only
                // the next piece beyond it can be captured.
                case Piece.Cannon:
                    foreach (var (dr, dc) in Orth)
                    {
                        int rr = r + dr, cc = c + dc;
                        bool jumped = false;
                        while (Sq.OnBoard(rr, cc))
                        {
                            int to = rr * 9 + cc;
                            var t = _board[to];
                            if (!jumped)
                            {
                                if (t == Piece.Empty) { if (!capturesOnly) moves[n++] = Mv.Make(idx, to); }
                                else jumped = true;
                            }
                            else if (t != Piece.Empty)
                            {
                                // The first piece past the screen is captured if it is an enemy,
                                // and the ray ends there.
                                if (t * dir < 0) moves[n++] = Mv.Make(idx, to);
                                break;
                            }
                            rr += dr; cc += dc;
                        }
                    }
                    break;
                // Red advances toward row 0 and black toward row 9.
                case Piece.Pawn:
                {
                    // 兵/卒：向前一步；过河后可横走一步。
                    int fr = r + (s == Piece.Red ? -1 : 1);
                    if (fr is >= 0 and <= 9) Add(moves, ref n, idx, fr * 9 + c, dir, capturesOnly);
                    // Once a pawn is off its own half it may also step one column sideways.
                    if (!OnOwnHalf(s, r))
                    {
                        if (c > 0) Add(moves, ref n, idx, r * 9 + c - 1, dir, capturesOnly);
                        if (c < 8) Add(moves, ref n, idx, r * 9 + c + 1, dir, capturesOnly);
                    }
                    break;
                }
            }
        }
        return n;
    }

    /// <summary>
    /// s is the side's sign (+1 or -1), not a side index.
    /// </summary>
    void Add(Span<int> moves, ref int n, int from, int to, int s, bool capturesOnly)
    {
        var t = _board[to];
        // Destinations holding a friendly piece are skipped.
        if (t * s > 0) return; // 撞己方
        if (capturesOnly && t == 0) return;
        moves[n++] = Mv.Make(from, to);
    }

    /// <summary>当前走子方全部合法着法。</summary>
    public List<int> LegalMoves()
    {
        // Each pseudo-legal move is made and immediately unmade, leaving the position as it was.
        Span<int> buf = stackalloc int[MaxMoves];
        int pseudo = GenerateMoves(buf);
        var legal = new List<int>(pseudo);
        for (int i = 0; i < pseudo; i++)
            if (MakeMove(buf[i]))
            {
                UnmakeMove();
                legal.Add(buf[i]);
            }
        return legal;
    }

    /// <summary>走子方是否有合法着法（对局终止判定）。首个合法着法即返回，省去全生成。</summary>
    public bool HasLegalMove()
    {
        // Stops at the first move that survives MakeMove.
        Span<int> buf = stackalloc int[MaxMoves];
        int pseudo = GenerateMoves(buf);
        for (int i = 0; i < pseudo; i++)
        {
            if (!MakeMove(buf[i])) continue;
            UnmakeMove();
            return true;
        }

        return false;
    }

    /// <summary>着法是否合法。</summary>
    public bool IsLegal(int move)
    {
        // Null moves are never legal moves.
        if (move == 0) return false; // 空着不是走子
        Span<int> buf = stackalloc int[MaxMoves];
        // Membership in the generated list enforces piece geometry, which MakeMove does not check.
        int n = GenerateMoves(buf);
        for (int i = 0; i < n; i++)
            if (buf[i] == move)
            {
                if (!MakeMove(move)) return false; // 走完己方被将
                UnmakeMove();
                return true;
            }
        return false;
    }

    /// <summary>某子当前在盘上的数量。</summary>
    public int Count(sbyte piece) => _count[piece + 7];
    /// <summary>
    /// Piece.Make builds the signed code from side and type.
    /// </summary>
    int CountOf(int side, int type) => _count[Piece.Make(side, type) + 7];
    /// <summary>
    /// Counts rooks, cannons and knights only; advisors, elephants and pawns are not included.
    /// </summary>
    public bool HasNonPawnMaterial(int side) => CountOf(side, Piece.Rook) + CountOf(side, Piece.Cannon) + CountOf(side, Piece.Knight) > 0;
    public bool HasAttackers(int side) => HasNonPawnMaterial(side) || CountOf(side, Piece.Pawn) > 0;

    // 被捉子的价值。
    static int ChaseValue(int type) => type switch
    {
        Piece.Rook => 9,
        Piece.Knight or Piece.Cannon => 4,
        Piece.Elephant or Piece.Advisor => 2,
        Piece.Pawn => 1,
        _ => 0,
    };

    // 兵（卒）是否已过河。
    static bool PawnCrossedRiver(sbyte pawn, int sq) => pawn > 0 ? sq / 9 <= 4 : sq / 9 >= 5;

    /// <summary>不变走子方，找出 chaser 一方当前捉住的对方子所在格。</summary>
    public HashSet<int> ChasedBy(int chaser)
    {
        // Only capture moves by chaser are examined, so a target must be attackable right now.
        var targets = new HashSet<int>();
        int prev = Side;
        Span<int> moves = stackalloc int[MaxMoves];
        Span<int> buf = stackalloc int[MaxMoves];
        // Side is set to chaser for generation and reset before each make, since nested calls also
        // reassign it.
        Side = chaser;
        int n = GenerateMoves(moves, capturesOnly: true);
        for (int i = 0; i < n; i++)
        {
            int m = moves[i];
            int f = Mv.From(m), t = Mv.To(m);
            sbyte mover = _board[f], captured = _board[t];
            int mt = Piece.TypeOf(mover), ct = Piece.TypeOf(captured);
            // Cases skipped below include a capture by a piece of the same type that could legally
            // be taken back by the target from its own square, i.e. an even trade.
            if (mt == Piece.King || mt == Piece.Pawn)
                continue; // 将帅、兵卒吃子不算捉
            if (ct == Piece.King || targets.Contains(t))
                continue; // 将军另计；同一目标只记一次
            // 未过河的兵卒不算被捉。
            if (ct == Piece.Pawn && !PawnCrossedRiver(captured, t))
                continue;
            // 同类子互相可吃（兑子）不算捉。
            if (mt == ct && CanCaptureLegally(chaser ^ 1, t, f, buf))
                continue;
            Side = chaser;
            // After a legal MakeMove, Side is the chased side, so the following call asks whether
            // any of its pieces can legally take back on t.
            if (!MakeMove(m)) { Side = chaser; continue; }
            // 吃后对方能否吃回。
            bool safe = CanCaptureLegally(Side, -1, t, buf);
            UnmakeMove();
            // Worked case: a knight (4) attacking a protected rook (9) counts because 9 > 4; a
            // cannon attacking a protected knight does not, since 4 > 4 is false.
            Side = chaser;
            // 无根子，或目标比捉子更值钱，才算捉。
            if (!safe || ChaseValue(ct) > ChaseValue(mt))
                targets.Add(t);
        }
        // Restores the caller's side to move.
        Side = prev;
        return targets;
    }

    // side 能否合法吃掉 target 格的子；from>=0 时限定由该格出发。
    bool CanCaptureLegally(int side, int from, int target, Span<int> buffer)
    {
        // With from < 0, any origin square is accepted.
        int prev = Side;
        Side = side;
        int n = GenerateMoves(buffer, capturesOnly: true);
        bool any = false;
        for (int k = 0; k < n && !any; k++)
        {
            int m = buffer[k];
            if (Mv.To(m) != target) continue;
            if (from >= 0 && Mv.From(m) != from) continue;
            // Make and unmake confirm the capture does not leave side in check.
            if (MakeMove(m)) { UnmakeMove(); any = true; }
            // Keeps Side on side for the next candidate.
            Side = side;
        }
        // Restores the caller's side to move.
        Side = prev;
        return any;
    }

    /// <summary>
    /// 重复局面判定：长将、长捉的一方判负，双方都不违例则和棋。
    /// </summary>
    public RepetitionVerdict CheckRepetition(int minRepeats, out int repeats)
        => CheckRepetition(minRepeats, out repeats, out _);

    /// <summary>重复局面判定。reason 输出违例说明（长将/长捉/一将一捉），供记谱。</summary>
    public RepetitionVerdict CheckRepetition(int minRepeats, out int repeats, out string reason)
    {
        // Returns None unless at least max(minRepeats, 1) earlier occurrences of the current
        // position are found.
        repeats = 0;
        reason = null;
        int n = _history.Count;

        // 自末着回溯，遇空着或吃子即止，统计与当前相同的局面。
        int cycleStart = -1;
        // Walks back from the newest move; a null move or a capture ends the search, because no
        // earlier position can equal a later one across them.
        for (int i = n - 1; i >= 0; i--)
        {
            var e = _history[i];
            if (e.Move == 0 || e.Captured != 0) break;
            // Only plies an even distance back had the same side to move; with n = 6, entries 4, 2
            // and 0 are compared.
            if (((n - i) & 1) == 0 && e.HashBefore == Hash)
            {
                // The first hit is the most recent repeat, so the shortest cycle is the one
                // classified.
                if (cycleStart < 0) cycleStart = i;
                repeats++;
            }
        }
        if (repeats < minRepeats || repeats == 0)
            return RepetitionVerdict.None;

        // The "black" slot holds the side that just moved and "red" the side to move, as labelled
        // by ClassifyCycle's parity.
        var (redViolation, redMsg, blackViolation, blackMsg) = ClassifyCycle(cycleStart);

        if (redViolation == RepetitionViolation.None && blackViolation == RepetitionViolation.None)
            return RepetitionVerdict.Draw;

        // 违例较重的一方判负。
        if (redViolation > blackViolation)
        {
            // Because "red" here means the side to move, a heavier violation on that slot means
            // the side to move loses.
            reason = redMsg;
            return RepetitionVerdict.SideToMoveLoses;
        }

        if (blackViolation > redViolation)
        {
            reason = blackMsg;
            return RepetitionVerdict.SideToMoveWins;
        }

        // Equal, non-None violations on both sides are a draw.
        return RepetitionVerdict.Draw;
    }

    // 退回循环起点后逐着重放，判定双方是否长将或长捉。
    (RepetitionViolation red, string rm, RepetitionViolation black, string bm)
        ClassifyCycle(int start)
    {
        // Replays moves start..n-1 on a copy, tracking for each side whether every move checked
        // and whether every move checked or started a new chase.
        int n = _history.Count;

        bool redAllCheck = true;
        bool redAllForcing = true;
        bool blackAllCheck = true;
        bool blackAllForcing = true;
        bool redCheckedAny = false, blackCheckedAny = false;
        // The copy keeps this position's history intact while the replay unmakes and remakes
        // moves.
        var sim = new Position(this);
        // Unmakes n - start moves, leaving the copy at the position before move start.
        for (int i = n; i > start; i--) sim.UnmakeMove();

        for (int k = start; k < n; k++)
        {
            var e = _history[k];
            // Parity counts back from the last move, so k = n - 1 and every second move before it
            // land in the "black" slot whatever their real colour.
            bool wasBlack = ((n - 1 - k) & 1) == 0; // 自末着起隔一着归同一方
            int mover = sim.Side;
            bool forcing = false;
            // Checking moves already count as forcing, so chase detection runs only for
            // non-checking moves.
            if (!e.GivesCheck)
            {
                var before = sim.ChasedBy(mover);
                sim.MakeMove(e.Move);
                var after = sim.ChasedBy(mover);
                // Targets already chased before the move are removed, so only chases this move
                // created make it forcing.
                after.ExceptWith(before); // 本手新造成的被捉子
                forcing = after.Count > 0;
            }
            else sim.MakeMove(e.Move);

            if (wasBlack)
            {
                blackAllCheck &= e.GivesCheck;
                blackAllForcing &= e.GivesCheck || forcing;
                blackCheckedAny |= e.GivesCheck;
            }
            else
            {
                redAllCheck &= e.GivesCheck;
                redAllForcing &= e.GivesCheck || forcing;
                redCheckedAny |= e.GivesCheck;
            }
        }

        // A side with no moves in the cycle keeps all flags true and all-check, which yields a
        // check violation.
        var (redV, redM) = SideViolation(redAllCheck, redAllForcing, redCheckedAny);
        var (blackV, blackM) = SideViolation(blackAllCheck, blackAllForcing, blackCheckedAny);
        return (redV, redM, blackV, blackM);
    }

    // 循环内一方的违例性质与说明。
    internal static (RepetitionViolation kind, string msg) SideViolation(bool allCheck, bool allForcing, bool checkedAny)
    {
        // Every move a check counts as perpetual check, the strongest category here.
        if (allCheck) return (RepetitionViolation.Check, "长将");
        // A mix of checks and new chases counts as a chase; checkedAny only changes the message.
        if (allForcing) return (RepetitionViolation.Chase, checkedAny ? "一将一捉" : "长捉");
        // An empty message means no violation.
        return (RepetitionViolation.None, "");
    }

    /// <summary>一着的历史条目：着法、被吃子、走前的局面键与半回合计数。</summary>
    struct Entry
    {
        /// <summary>
        /// 0 marks a null move.
        /// </summary>
        public int Move;
        /// <summary>
        /// 0 when nothing was captured.
        /// </summary>
        public sbyte Captured;
        /// <summary>
        /// Used both by UnmakeMove and by the repetition scan.
        /// </summary>
        public ulong HashBefore;
        /// <summary>
        /// Restored on unmake, since a capture resets the clock to 0.
        /// </summary>
        public int HalfmoveBefore;
        /// <summary>本着落子后是否将军。</summary>
        public bool GivesCheck;
    }
}
