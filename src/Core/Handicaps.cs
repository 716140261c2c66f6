namespace Chess.Core;

/// <summary>一种让子：名称与让方拿掉的子（按红方让子时的格子给出）。</summary>
public sealed record Handicap(string Name, int[] Squares);

/// <summary>让子局：让方从标准开局拿掉若干子，并由让方先走。</summary>
public static class Handicaps
{
    // 红方底线第 9 行：车 (9,0)/(9,8)，马 (9,1)/(9,7)；兵在第 6 行。左右以让方自己的视角为准。
    public static IReadOnlyList<Handicap> All { get; } = new[]
    {
        new Handicap("让左马", new[] { Sq.Make(9, 1) }),
        new Handicap("让右马", new[] { Sq.Make(9, 7) }),
        new Handicap("让双马", new[] { Sq.Make(9, 1), Sq.Make(9, 7) }),
        new Handicap("让左车", new[] { Sq.Make(9, 0) }),
        new Handicap("让车马", new[] { Sq.Make(9, 0), Sq.Make(9, 1) }),
        new Handicap("让双车", new[] { Sq.Make(9, 0), Sq.Make(9, 8) }),
        new Handicap("让五兵", new[] { Sq.Make(6, 0), Sq.Make(6, 2), Sq.Make(6, 4), Sq.Make(6, 6), Sq.Make(6, 8) }),
    };

    /// <summary>color 为让子方，如“红让左马”。</summary>
    public static string Describe(Handicap h, int color) => (color == Piece.Red ? "红" : "黑") + h.Name;

    public static string Fen(Handicap h, int color)
    {
        var board = new Position().CopyBoard();
        // 黑方让子时把格子转 180 度，左右仍按黑方自己的视角。
        foreach (int sq in h.Squares) board[color == Piece.Red ? sq : Sq.Count - 1 - sq] = Piece.Empty;
        return Position.BuildFen(board, color);
    }
}
