namespace Chess.Core;

/// <summary>着法树的一个节点。根节点 Parent 为 null、Ply 为 0；Children[0] 是主变。</summary>
public sealed class MoveNode
{
    public MoveNode? Parent { get; internal set; }
    public List<MoveNode> Children { get; } = new();
    public int Move { get; internal set; }
    /// <summary>中文记谱，如“炮二平五”。</summary>
    public string Notation { get; internal set; } = "";
    public int Ply { get; internal set; }
    public string Comment { get; set; } = "";

    /// <summary>这一步有其他变招（同一局面下有别的着法）。</summary>
    public bool HasVariations => Parent != null && Parent.Children.Count > 1;
}

/// <summary>一盘棋：棋谱头、带变招的着法树，以及当前所在节点和局面。</summary>
public sealed class Game
{
    public Game() : this(null) {}

    /// <summary>startFen 为 null 时从标准开局开始。</summary>
    public Game(string? startFen)
    {
        Position = new Position(string.IsNullOrWhiteSpace(startFen) ? Position.StartFen : startFen);
        StartFen = Position.InitialFen;
        Current = Root;
    }

    public Dictionary<string, string> Headers { get; } = new();
    public MoveNode Root { get; } = new();
    public MoveNode Current { get; private set; }
    /// <summary>当前节点的局面（随导航原地更新）。</summary>
    public Position Position { get; }
    public string StartFen { get; }
    public int StartSide => Position.StartSide;

    /// <summary>起始局面（棋盘与走子方）就是标准开局。</summary>
    public bool IsStandardStart => SameBoardAndSide(StartFen, Position.StartFen);

    public bool HasMoves => Root.Children.Count > 0;
    public long? DbId { get; set; }
    /// <summary>最近一次保存时写出的 PGN；null 表示从未保存。</summary>
    public string? SavedPgn { get; set; }
    public bool IsModifiedSinceSave => SavedPgn == null ? HasMoves : Pgn.Write(this) != SavedPgn;

    static bool SameBoardAndSide(string a, string b)
    {
        var pa = a.Split(' ');
        var pb = b.Split(' ');
        return pa[0] == pb[0] && (pa.Length > 1 ? pa[1] : "w") == (pb.Length > 1 ? pb[1] : "w");
    }

    /// <summary>走一着：已有同着法的子节点就沿用，否则新增一个变招；非法着法返回 false。</summary>
    public bool Play(int move)
    {
        if (!Position.IsLegal(move)) return false;
        var node = Current.Children.FirstOrDefault(c => c.Move == move);
        if (node == null)
        {
            node = new MoveNode { Parent = Current, Move = move, Ply = Current.Ply + 1, Notation = Notation.ToChinese(Position, move) };
            Current.Children.Add(node);
        }
        Position.MakeMove(move);
        Current = node;
        return true;
    }

    public bool Back()
    {
        if (Current.Parent == null) return false;
        Position.UnmakeMove();
        Current = Current.Parent;
        return true;
    }

    public bool Forward()
    {
        if (Current.Children.Count == 0) return false;
        Position.MakeMove(Current.Children[0].Move);
        Current = Current.Children[0];
        return true;
    }

    public void ToStart()
    {
        while (Back()) { }
    }

    public void ToEnd()
    {
        while (Forward()) { }
    }

    /// <summary>跳到树中任一节点：先退到共同祖先，再沿路走下去。</summary>
    public void GoTo(MoveNode node)
    {
        var path = new List<MoveNode>();
        for (var n = node; n != null; n = n.Parent) path.Add(n);
        if (path.Count == 0 || path[^1] != Root) return;
        while (!path.Contains(Current)) Back();
        for (int i = path.IndexOf(Current) - 1; i >= 0; i--)
        {
            Position.MakeMove(path[i].Move);
            Current = path[i];
        }
    }

    /// <summary>删掉当前这一步（连同其后的着法），回到上一步。</summary>
    public void DeleteCurrent()
    {
        var node = Current;
        if (node.Parent == null) return;
        Back();
        node.Parent.Children.Remove(node);
    }

    /// <summary>把节点设为同级中的主变。</summary>
    public void Promote(MoveNode node)
    {
        var siblings = node.Parent?.Children;
        if (siblings == null || !siblings.Remove(node)) return;
        siblings.Insert(0, node);
    }

    /// <summary>只保留当前显示的这条线，删去其余分支。</summary>
    public void PruneToDisplayLine()
    {
        var line = DisplayLine().ToList();
        var at = Root;
        foreach (var node in line)
        {
            at.Children.RemoveAll(c => c != node);
            at = node;
        }
        at.Children.Clear();
    }

    /// <summary>变招分支数：每个节点除主变外的子节点个数之和。</summary>
    public int CountVariations()
    {
        int count = 0;
        var stack = new Stack<MoveNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n.Children.Count > 1) count += n.Children.Count - 1;
            foreach (var c in n.Children) stack.Push(c);
        }
        return count;
    }

    /// <summary>从开局到当前节点，再沿主变走到底（不含根节点）。</summary>
    public IEnumerable<MoveNode> DisplayLine()
    {
        var path = new List<MoveNode>();
        for (var n = Current; n.Parent != null; n = n.Parent) path.Add(n);
        path.Reverse();
        foreach (var n in path) yield return n;
        for (var n = Current; n.Children.Count > 0;)
        {
            n = n.Children[0];
            yield return n;
        }
    }

    public IEnumerable<MoveNode> MainLine()
    {
        for (var n = Root; n.Children.Count > 0;)
        {
            n = n.Children[0];
            yield return n;
        }
    }

    public string MainLineIccs() => string.Join(" ", MainLine().Select(n => Notation.ToIccs(n.Move)));

    public bool IsRedMove(MoveNode node) => ((StartSide + node.Ply - 1) & 1) == Piece.Red;

    /// <summary>回合数，接续起始 FEN 的步数。</summary>
    public int MoveNumber(MoveNode node) => Position.StartFullmove + (Math.Max(node.Ply, 1) - 1 + StartSide) / 2;
}
