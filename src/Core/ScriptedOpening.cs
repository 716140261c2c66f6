/*
 * Lets a stored game tree act as a scripted line. When a game started from the same board and side
 * to move, its played moves are matched step by step against the tree, and Next offers the first
 * child of the matched node if that move is legal now.
 */
namespace Chess.Core;

/// <summary>
/// Follows a fixed move line when the game started from the same position.
/// </summary>
public static class ScriptedOpening
{
    /// <summary>沿当前对局已走的着法在 line 中找到对应节点，找不到返回 null。</summary>
    public static MoveNode Follow(Game line, Game game, MoveNode current)
    {
        // Different starts mean the tree's moves cannot apply.
        if (!SameStart(line.StartFen, game.StartFen))
        {
            return null;
        }

        // Climbing from current to the root yields moves newest-first; a stack enumerates them
        // back in root-first order.
        var path = new Stack<int>();
        // The node with no parent is the root and contributes no move.
        for (MoveNode node = current; node.Parent != null; node = node.Parent)
        {
            path.Push(node.Move);
        }

        MoveNode at = line.Root;
        foreach (int move in path)
        {
            // Takes the first child with the same move; any mismatch ends the match.
            at = at.Children.FirstOrDefault(c => c.Move == move);
            if (at == null)
            {
                return null;
            }
        }

        return at;
    }

    /// <summary>line 中的下一着（须合法），无则返回 null。</summary>
    public static int? Next(Game line, Game game)
    {
        // Matches the game's current node inside the scripted tree.
        MoveNode at = Follow(line, game, game.Current);
        if (at == null || at.Children.Count == 0)
        {
            return null;
        }

        // The first child is taken as the line's main continuation.
        int candidate = at.Children[0].Move;
        // Legality is rechecked against the live position before the move is offered.
        return game.Position.IsLegal(candidate) ? candidate : null;
    }

    /// <summary>要求起始局面与行棋方一致。</summary>
    static bool SameStart(string a, string b)
    {
        // Splits on single spaces; only the board and side fields are compared.
        string[] pa = a.Split(' ');
        string[] pb = b.Split(' ');
        // Board placement must match exactly as text.
        if (pa[0] != pb[0])
        {
            return false;
        }

        // A missing side field counts as "w"; the move counters are ignored.
        return (pa.Length > 1 ? pa[1] : "w") == (pb.Length > 1 ? pb[1] : "w");
    }
}
