/*
 * On first use of Default, builds a table from position hash to move to the number of pack games
 * that played that move there. Each parsable game's main line is replayed for up to 30 plies.
 */
using Chess.Core;
using Chess.Data;

namespace Chess.Book;

/// <summary>
/// 名手实战里的开局走法统计：按局面键记每种走法出现在几盘棋里。取自程序自带的名局包 famous.bin
/// （每盘只看前 <see cref="Plies"/> 个半回合）；没有名局包时 <see cref="Default"/> 为 null。
/// </summary>
public sealed class HumanOpenings
{
    private const int Plies = 30;
    private readonly Dictionary<ulong, Dictionary<int, int>> _games = new();
    /// <summary>
    /// Lazy defers reading the pack until Default is first read, then reuses the result.
    /// </summary>
    private static readonly Lazy<HumanOpenings?> Loaded = new(() => FromPack(FamousPack.DefaultPath));

    public static HumanOpenings? Default => Loaded.Value;

    internal static HumanOpenings? FromPack(string path)
    {
        if (FamousPack.Read(path) is not { } pack) return null;
        var stats = new HumanOpenings();
        foreach (var famous in pack.Games)
        {
            Game game;
            // A game that fails to parse is skipped instead of failing the whole load.
            try { game = Pgn.Read(famous.Pgn); }
            catch (FormatException) { continue; }
            var pos = new Position(game.StartFen);
            var seen = new HashSet<(ulong, int)>();
            foreach (var node in game.MainLine().Take(Plies))
            {
                // 同一盘里重复出现的局面只算一局。
                if (seen.Add((pos.Hash, node.Move)))
                {
                    if (!stats._games.TryGetValue(pos.Hash, out var moves)) stats._games[pos.Hash] = moves = new Dictionary<int, int>();
                    moves[node.Move] = moves.TryGetValue(node.Move, out int n) ? n + 1 : 1;
                }
                // Replay stops at the first move the position rejects, so no later plies of that
                // game are counted.
                if (!pos.MakeMove(node.Move)) break;
            }
        }
        return stats;
    }

    /// <summary>这个局面下名手走过的着法和局数，局数多的在前。</summary>
    public IEnumerable<(int Move, int Games)> Lookup(ulong hash)
        => _games.TryGetValue(hash, out var moves)
            ? moves.OrderByDescending(kv => kv.Value).Select(kv => (kv.Key, kv.Value))
            : Enumerable.Empty<(int, int)>();
}
