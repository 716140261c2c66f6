/*
 * Reads an optional opening book into a map from position key to weighted moves. Probes are
 * filtered to moves legal in the given position, and Pick samples one by weight; OpeningVariety
 * uses that sample only in the first eight plies.
 */
global using Chess.Book;
using Chess.Core;

namespace Chess.Book;

/// <summary>开局库里一个局面的一种走法：权重越大越常走，评分以走子方为正。</summary>
public sealed record BookMove(int Move, int Score, int Weight);

/// <summary>
/// 开局库 book.bin（程序目录下）：按局面 Zobrist 键查着法。文件是一串 14 字节的小端记录：
/// uint64 局面键、uint16 着法、uint16 权重、int16 评分。没有这个文件时 <see cref="Default"/> 为 null。
/// </summary>
public sealed class OpeningBook
{
    private readonly Dictionary<ulong, List<BookMove>> _moves = new();

    public static OpeningBook? Default { get; } = Load(Path.Combine(AppContext.BaseDirectory, "book.bin"));

    /// <summary>收录的局面数。</summary>
    public int Count => _moves.Count;

    internal static OpeningBook? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var book = new OpeningBook();
            using var r = new BinaryReader(File.OpenRead(path));
            // The record count is the file length divided by 14, so a trailing partial record is
            // never read.
            for (long n = r.BaseStream.Length / 14; n > 0; n--)
            {
                ulong key = r.ReadUInt64();
                int move = r.ReadUInt16(), weight = r.ReadUInt16(), score = r.ReadInt16();
                // Records sharing a key collect in one list in file order.
                if (!book._moves.TryGetValue(key, out var list)) book._moves[key] = list = new List<BookMove>();
                list.Add(new BookMove(move, score, weight));
            }
            return book;
        }
        catch (IOException) { return null; }
    }

    /// <summary>这个局面下库里的合法着法，常走的在前。</summary>
    public List<BookMove> Probe(Position pos)
        => _moves.TryGetValue(pos.Hash, out var list)
            ? list.Where(b => pos.IsLegal(b.Move)).OrderByDescending(b => b.Weight).ToList()
            : new List<BookMove>();

    /// <summary>按权重随机挑一步；库里没有这个局面时为 null。</summary>
    public BookMove? Pick(Position pos, Random rng)
    {
        var moves = Probe(pos);
        // The roll runs from 0 below the total weight: with weights 6 and 2, rolls 0 to 5 pick the
        // first and 6 or 7 the second. An empty list gives a range of one and falls through to
        // null.
        int roll = rng.Next(Math.Max(1, moves.Sum(b => b.Weight)));
        foreach (var b in moves)
            if ((roll -= b.Weight) < 0) return b;
        return null;
    }
}

/// <summary>电脑开头几步在开局库的常见走法里随机挑，每盘走出不同的布局。</summary>
public static class OpeningVariety
{
    /// <summary>前几个半回合内才挑。</summary>
    private const int MaxPly = 8;

    /// <summary>
    /// Returns null from ply 8 on or when no book is loaded.
    /// </summary>
    public static int? Pick(Position pos, int ply, Random rng)
        => ply < MaxPly && OpeningBook.Default?.Pick(pos, rng) is { } b ? b.Move : null;

    /// <summary>这个局面的开局常见走法（着法，权重），常走的在前。</summary>
    public static IEnumerable<(int Move, int Weight)> Candidates(Position pos)
        => (OpeningBook.Default?.Probe(pos) ?? new List<BookMove>()).Select(b => (b.Move, b.Weight));
}
