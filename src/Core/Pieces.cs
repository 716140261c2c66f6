/*
 * Encodes pieces as signed bytes, squares as row-major indexes on a 9-by-10 board and moves as
 * packed from/to pairs. It also converts pieces to and from FEN letters and Chinese notation
 * names, and the other files build positions, books and evaluations on these encodings.
 */
namespace Chess.Core;

/// <summary>棋子编码：红正黑负，绝对值为兵种（1 将帅 … 7 兵卒），0 为空。</summary>
public static class Piece
{
    public const sbyte Empty = 0, None = 0;
    public const int Red = 0, Black = 1;
    public const int King = 1, Advisor = 2, Elephant = 3, Knight = 4, Rook = 5, Cannon = 6, Pawn = 7;

    /// <summary>
    /// Each letter's index equals its piece type constant, so k is 1 and p is 7; the leading space
    /// holds index 0 for an empty square.
    /// </summary>
    const string FenLetters = " kabnrcp";
    static readonly string[] RedNames = { "", "帅", "仕", "相", "马", "车", "炮", "兵" };
    static readonly string[] BlackNames = { "", "将", "士", "象", "马", "车", "砲", "卒" };

    public static int TypeOf(sbyte piece) => piece < 0 ? -piece : piece;
    public static int SideOf(sbyte piece) => piece < 0 ? Black : Red;
    public static sbyte Make(int side, int type) => (sbyte)(side == Red ? type : -type);

    /// <summary>FEN 字母转棋子，大写红、小写黑；也认 h（马）、e（象）。无法识别返回 0。</summary>
    public static sbyte FromFen(char c)
    {
        char l = char.ToLowerInvariant(c);
        // A letter not in the table gives -1 and a space gives 0, and both return Empty below. For
        // example 'C' is type 6 and returns +6 for Red, while 'c' returns -6.
        int type = l == 'h' ? Knight : l == 'e' ? Elephant : FenLetters.IndexOf(l);
        if (type <= 0) return Empty;
        return Make(char.IsUpper(c) ? Red : Black, type);
    }

    public static char ToFen(sbyte piece)
    {
        // An empty square maps to the space at index 0.
        char c = FenLetters[TypeOf(piece)];
        return piece > 0 ? char.ToUpperInvariant(c) : c;
    }

    public static string SideName(int side) => side == Red ? "红方" : "黑方";

    /// <summary>记谱用的棋子名，黑炮写作“砲”。</summary>
    public static string NotationName(sbyte piece) => (piece > 0 ? RedNames : BlackNames)[TypeOf(piece)];
}

/// <summary>行棋方常量。</summary>
public static class Side
{
    public const int Red = 0, Black = 1;
}

/// <summary>格子下标 = 行 * 9 + 列，第 0 行是黑方底线。</summary>
public static class Sq
{
    public const int Count = 90;
    public static int Row(int sq) => sq / 9;
    public static int Col(int sq) => sq % 9;
    public static int Make(int row, int col) => row * 9 + col;
    public static bool OnBoard(int row, int col) => row is >= 0 and <= 9 && col is >= 0 and <= 8;
}

/// <summary>着法编码：from | to &lt;&lt; 8，16 位以内且固定不变（置换表与输棋记忆都存它）。</summary>
public static class Mv
{
    public const int None = 0;
    public static int From(int move) => move & 0xFF;
    public static int To(int move) => (move >> 8) & 0xFF;
    /// <summary>
    /// The shift binds tighter than the or, so Make(10, 20) is 10 | 5120 = 5130; squares below 90
    /// fit in eight bits each.
    /// </summary>
    public static int Make(int from, int to) => from | to << 8;
}

/// <summary>重复局面的裁决，以走子方为准。</summary>
public enum RepetitionVerdict { None, Draw, SideToMoveWins, SideToMoveLoses }

/// <summary>循环中一方的违例：越靠后越重。</summary>
public enum RepetitionViolation { None, Chase, Check }
