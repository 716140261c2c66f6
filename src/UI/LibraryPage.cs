/*
 * Shows one kind of library entry as a grouped tree, with a search box and a preview of the
 * selected entry's board and moves. Reload fetches the entries, and BuildTree filters them by the
 * current search terms, groups and sorts them, then selects a node. Each selection runs
 * ShowSelected, which parses the entry's PGN. The buttons either raise events for the host page,
 * or write to the database and call Reload with an id so the changed entry stays selected.
 * _entries and _terms are the shared state: the full list and the active filter.
 */
using System.Text;
using System.Text.RegularExpressions;
using Chess.Core;
using Chess.Data;

namespace Chess.UI;

/// <summary>棋谱库的分类浏览页：开局、古谱、残局、杀法、飞刀。</summary>
internal sealed class LibraryPage : UserControl
{
    private readonly ChessDb _db;
    /// <summary>
    /// Picks which entries are loaded, which buttons appear, the board style, whether the preview
    /// shows the start or the end, and the kind label written into game headers.
    /// </summary>
    private readonly LibraryKind _kind;
    /// <summary>
    /// Called only when adding from the current game, so it reads the game as it is at click time.
    /// </summary>
    private readonly Func<Game> _currentGame;

    /// <summary>
    /// Rows are 1.8 times the font height; a 20-pixel font gives 36-pixel rows.
    /// </summary>
    private readonly TreeView _tree = new() { BorderStyle = BorderStyle.None, Font = Theme.Font(10.5f), ItemHeight = (int)(Theme.Font(10.5f).Height * 1.8), FullRowSelect = true, HideSelection = false, ShowLines = false };
    private readonly XiangqiBoard _preview = new() { Interactive = false, Dock = DockStyle.Fill };
    private readonly Label _title = new();
    private readonly Label _description = new();
    private readonly TextBox _moves = new();
    private readonly TextBox _search = new();
    private readonly Label _found = new();
    /// <summary>
    /// The full unfiltered list, replaced on every Reload; searching never changes it, so the total
    /// counts and the dialogs' group list come from here.
    /// </summary>
    private List<LibraryEntry> _entries = [];
    private string[] _terms = [];                  // 空格分隔的多词搜索条件

    public LibraryPage(ChessDb db, LibraryKind kind, Func<Game> currentGame)
    {
        _db = db; _kind = kind; _currentGame = currentGame;
        BackColor = Theme.Window;
        Dock = DockStyle.Fill;

        (string title, string desc) = kind switch
        {
            LibraryKind.Opening => ("开局布阵", "常见布局的起手着法。载入后从开局的最后一步继续对弈；也可以把当前对局存成开局。"),
            LibraryKind.Classic => ("古谱功法", "《橘中秘》《梅花谱》《适情雅趣》等古谱，按谱名分组，逐步回放并看注释、变招。可从 PGN 或东萍 DhtmlXQ 文件 / 文件夹导入更多。"),
            LibraryKind.Endgame => ("残局破阵", "江湖排局（七星聚会等四大名局、八大名局）、实用残局（胜和定式、例胜）、名家残局。“试下”从残局开始和电脑对弈，“网络对战”带到网络棋战页和好友下，“查看着法”逐步拆解原谱。"),
            LibraryKind.Mate => ("基本杀法", "常用杀法和取材于古谱的四～八步杀，红先胜。“试下”自己找杀、电脑防守；“查看着法”看答案；“存入棋谱”存到“棋谱修炼”复盘（选分组存整组）。"),
            _ => ("飞刀陷阱", "开局陷阱（飞刀）与应对：内置铁滑车、下马威、弃马十三着等经典飞刀，按布局分类的开局陷阱和多部飞刀专著共 800 余局。载入后逐步演练，AI 点评每一着；也可以导入或添加自己的研究。"),
        };

        // 左侧：分组树
        var left = new CardPanel { Dock = DockStyle.Left, Width = Theme.S(330), Padding = Theme.S(8, 10, 8, 10) };
        _tree.Dock = DockStyle.Fill;
        // Selecting a node drives the right-hand panel; BuildTree relies on this when it sets
        // SelectedNode.
        _tree.AfterSelect += (_, _) => ShowSelected();
        // Only leaf nodes carry a LibraryEntry tag, so double-clicking a group node does nothing;
        // endgames and mates start practice, other kinds load the game.
        _tree.NodeMouseDoubleClick += (_, e) => { if (e.Node.Tag is LibraryEntry) { switch (kind) { case LibraryKind.Endgame: case LibraryKind.Mate: PracticeSelected(); break; default: OpenSelected(); break; } } };
        left.Controls.Add(_tree);

        // 搜索
        var searchRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(38), BackColor = Theme.Card, Padding = Theme.S(0, 0, 0, 6) };
        _search.Dock = DockStyle.Fill;
        _search.Font = Theme.Font(10.5f);
        _search.PlaceholderText = kind switch { LibraryKind.Trap => "搜索飞刀：如 铁滑车、弃马、顺炮", LibraryKind.Endgame => "搜索残局：如 七星聚会、车兵、和", LibraryKind.Mate => "搜索杀法：如 卧槽马、重炮、炮", LibraryKind.Classic => "搜索古谱：如 梅花谱、屏风马、第10局", _ => "搜索名称、说明、注释" };
        // Enter applies the terms; Escape clears the box and reapplies, which removes the filter.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ApplySearch(); } else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _search.Text = ""; ApplySearch(); } };
        // Typing does not search live; only emptying the box while a filter is active rebuilds the
        // tree, so the full list returns without pressing Enter.
        _search.TextChanged += (_, _) => { if (_search.Text.Length == 0 && _terms.Length != 0) ApplySearch(); };
        var go = new IconButton("\uE721", "", ButtonKind.Toolbar) { Dock = DockStyle.Right, Width = Theme.S(40) };
        go.Click += (_, _) => ApplySearch();
        // The fill control is added before the right-docked spacer and button, because the
        // last-added docked control is laid out first; the fill then takes whatever space remains.
        searchRow.Controls.Add(_search);
        searchRow.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(6), BackColor = Theme.Card }); // 搜索框与按钮之间的间隔
        searchRow.Controls.Add(go);

        _found.Dock = DockStyle.Bottom;
        _found.Height = Theme.S(24);
        _found.ForeColor = Theme.TextMuted;
        _found.Font = Theme.Font(9.5f);
        _found.TextAlign = ContentAlignment.MiddleLeft;
        // The search row and the count label are added after the fill-docked tree, so they claim
        // the top and bottom edges first.
        left.Controls.Add(searchRow);
        left.Controls.Add(_found);

        // 右侧：标题 + 棋盘 + 着法
        var right = new CardPanel { Dock = DockStyle.Fill, Padding = Theme.S(18, 14, 18, 14) };
        _title.Dock = DockStyle.Top;
        _title.Height = Theme.S(36);
        _title.Font = Theme.Font(14, FontStyle.Bold);
        _title.ForeColor = Theme.Text;
        _description.Dock = DockStyle.Top;
        _description.Height = Theme.S(56);
        _description.Font = Theme.Font(10.5f);
        _description.ForeColor = Theme.TextMuted;

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
        var boardHost = new Panel { Dock = DockStyle.Right, Width = Theme.S(420), BackColor = Theme.Card };
        _preview.BackColor = Theme.Card;
        if (kind == LibraryKind.Classic) _preview.Style = BoardStyle.Leather; // 古谱：皮质牛皮纸
        if (kind == LibraryKind.Trap) _preview.Style = BoardStyle.Metal;       // 飞刀：金属刃面
        boardHost.Controls.Add(_preview);
        _moves.Dock = DockStyle.Fill;
        _moves.Multiline = true;
        _moves.ReadOnly = true;
        _moves.ScrollBars = ScrollBars.Vertical;
        _moves.BorderStyle = BorderStyle.None;
        _moves.BackColor = Theme.Subtle;
        _moves.Font = Theme.Font(11);
        var movesHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.S(16, 0, 0, 0) };
        movesHost.Controls.Add(_moves);
        // The fill host goes in before the right-docked board host, for the same docking-order
        // reason.
        panel.Controls.Add(movesHost);
        panel.Controls.Add(boardHost);
        right.Controls.Add(panel);
        right.Controls.Add(_description);
        // The title is added after the description so it docks first and sits above it.
        right.Controls.Add(_title);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window };
        content.Controls.Add(right);
        content.Controls.Add(new Panel { Dock = DockStyle.Left, Width = Theme.S(14), BackColor = Theme.Window }); // 两栏之间的间隔
        content.Controls.Add(left);

        // Content is added before the bottom bar and the header, so those dock at the outer edges.
        Controls.Add(content);
        // 底部按钮栏
        var bottom = new ButtonBar();
        // Endgames and mates get practice, network play and view; other kinds get load, and only
        // openings and traps add the computer-plays-this-opening button.
        if (kind is LibraryKind.Endgame or LibraryKind.Mate) { bottom.Add("\uE99A", "试下（人机）", PracticeSelected, ButtonKind.Primary); bottom.Add("\uE774", "网络对战", NetPlaySelected, ButtonKind.Flat); bottom.Add("\uE8E5", "查看着法", OpenSelected, ButtonKind.Flat); }
        else { bottom.Add("\uE8E5", "载入棋盘", OpenSelected, ButtonKind.Primary); if (kind is LibraryKind.Opening or LibraryKind.Trap) bottom.Add("\uE99A", "人机（电脑走此开局）", AiOpeningSelected, ButtonKind.Flat); }
        // Saving to records is offered only for mates.
        if (kind == LibraryKind.Mate) bottom.Add("\uE74E", "存入棋谱", SaveToRecords, ButtonKind.Flat);
        bottom.Add("\uE710", "从当前对局添加", AddFromCurrent, ButtonKind.Flat);
        bottom.Add("\uE8B5", "导入文件", Import, ButtonKind.Flat);
        bottom.Add("\uE838", "导入文件夹", ImportFolder, ButtonKind.Flat);
        bottom.Add("\uE70F", "编辑", EditSelected, ButtonKind.Flat);
        bottom.Add("\uE74D", "删除", DeleteSelected, ButtonKind.Flat);
        Controls.Add(bottom);
        Controls.Add(new PageHeader(title, desc));

        // Runs last because BuildTree writes to the tree and the count label, which must already
        // be set up.
        Reload();
    }

    /// <summary>请求把棋谱载入棋盘；第二个参数为 true 表示载入的是开局。</summary>
    public event Action<Game, bool>? OpenRequested;
    /// <summary>
    /// Captures Arabic digits or Chinese numerals between the two marker characters, allowing
    /// spaces around them.
    /// </summary>
    private static readonly Regex GameNumberRegex = new(@"第\s*([0-9一二三四五六七八九十百零〇两]+)\s*[局回]", RegexOptions.Compiled);

    /// <summary>按“第1局 / 第二十四局 / 第 10 回”里的数字排序；没有局号时再按导入顺序。</summary>
    private static int GameNumber(string name)
    {
        var match = GameNumberRegex.Match(name);
        // Names without a number sort after all numbered ones; ThenBy on SortOrder then orders
        // them among themselves.
        if (!match.Success) return int.MaxValue;

        string text = match.Groups[1].Value;
        // Plain digits parse directly, so "10" gives 10.
        if (int.TryParse(text, out int arabic)) return arabic;

        // pending holds the last digit seen; a tens or hundreds character multiplies it (or 1 if
        // none) and adds it to value. "二十四" gives pending 2, then value 20, then pending 4, for
        // 24. "十二" gives 10 + 2 = 12, and "一百零五" gives 100 + 5 = 105.
        int value = 0, pending = 0;
        // Folds the two variant characters into ones the digit lookup string contains.
        string normalized = text.Replace('〇', '零').Replace('两', '二');
        foreach (char c in normalized)
        {
            // A character's position in the string equals its digit value; -1 means it is not a
            // digit.
            int digit = "零一二三四五六七八九".IndexOf(c);
            if (digit >= 0) pending = digit;
            else if (c == '十') { value += (pending == 0 ? 1 : pending) * 10; pending = 0; }
            else if (c == '百') { value += (pending == 0 ? 1 : pending) * 100; pending = 0; }
        }
        // Adds the trailing units digit, which no multiplier consumed.
        return value + pending;
    }

    /// <summary>
    /// Keeps the current search terms; selectId picks the node to select after rebuilding, and null
    /// falls back to the first leaf.
    /// </summary>
    public void Reload(long? selectId = null)
    {
        _entries = _db.GetLibrary(_kind);
        BuildTree(selectId);
    }

    private void ApplySearch()
    {
        // Only the ASCII space separates terms; an empty box gives no terms, which turns the
        // filter off.
        _terms = _search.Text.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        BuildTree(null);
    }

    /// <summary>
    /// Every term must appear, ignoring case, in at least one of the name, group, description or
    /// raw PGN text, so "炮 和" needs both words.
    /// </summary>
    private bool Matches(LibraryEntry e) =>
        _terms.All(t => e.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
            || e.Collection.Contains(t, StringComparison.OrdinalIgnoreCase)
            || e.Description.Contains(t, StringComparison.OrdinalIgnoreCase)
            || e.Pgn.Contains(t, StringComparison.OrdinalIgnoreCase));

    private void BuildTree(long? selectId)
    {
        // With no terms, shown is the same list as _entries rather than a copy.
        var shown = _terms.Length == 0 ? _entries : _entries.Where(Matches).ToList();
        _found.Text = _terms.Length == 0 ? $"共 {_entries.Count} 局" : $"找到 {shown.Count} 局（共 {_entries.Count}），按 Esc 清除";
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        TreeNode? selected = null, firstLeaf = null;
        // 一级分组下挂二级分组（分组名里用 "/" 分隔层级，如 小桔灯谱/中局）。
        var parents = new Dictionary<string, (TreeNode node, int count)>();
        // Entries with an empty group are gathered under a default name; groups are ordered by the
        // smallest SortOrder they contain.
        foreach (var group in shown.GroupBy(e => e.Collection.Length > 0 ? e.Collection : "未分组").OrderBy(g => g.Min(e => e.SortOrder)))
        {
            var container = _tree.Nodes;
            string leafName = group.Key;
            // Only the first slash splits, and only when it is not the first character: "a/b/c"
            // gives parent "a" and child "b/c".
            int slash = group.Key.IndexOf('/');
            if (slash > 0)
            {
                string parentName = group.Key[..slash];
                leafName = group.Key[(slash + 1)..];
                // A parent node is created once and reused by later subgroups, starting at a count
                // of 0.
                var parent = parents.TryGetValue(parentName, out var p) ? p : (_tree.Nodes.Add(parentName), 0);
                // The tuple is a value, so the updated count has to be written back into the
                // dictionary.
                parents[parentName] = (parent.Item1, parent.Item2 + group.Count());
                container = parent.Item1.Nodes;
            }
            var groupNode = container.Add($"{leafName}（{group.Count()}）");
            // Sorting by game number puts 第2局 before 第10局, which plain string order would reverse.
            foreach (var e in group.OrderBy(e => GameNumber(e.Name)).ThenBy(e => e.SortOrder))
            {
                var node = groupNode.Nodes.Add(e.Name);
                node.Tag = e;
                // Records the first leaf in tree order, the default selection.
                firstLeaf ??= node;
                if (e.Id == selectId) selected = node;
            }
        }
        // Parent text is set only after all its subgroups are counted; subgroups of 3 and 5 give
        // (8).
        foreach (var (name, p) in parents) p.node.Text = $"{name}（{p.count}）";
        // Above 200 entries, only parent nodes and the path to the chosen leaf are expanded.
        if (shown.Count <= 200) _tree.ExpandAll();      // 500 局一次全铺开会卡半天
        else
        {
            foreach (var p in parents.Values) p.node.Expand();
            (selected ?? firstLeaf)?.Parent?.Expand();  // 展开到选中/第一条
        }
        _tree.EndUpdate();
        // Setting SelectedNode raises AfterSelect, which shows the entry; with an empty tree,
        // ShowSelected is called directly to reset the panel.
        if (selected is not null) _tree.SelectedNode = selected;
        else if (firstLeaf is not null) _tree.SelectedNode = firstLeaf;
        else ShowSelected();
    }

    /// <summary>
    /// Group nodes have no tag, so selecting a group yields null.
    /// </summary>
    private LibraryEntry? Selected => _tree.SelectedNode?.Tag as LibraryEntry;

    private void ShowSelected()
    {
        var e = Selected;
        if (e is null)
        {
            // Tells a search with no hits apart from an empty library and from a group being
            // selected, each with its own message.
            bool noMatch = _terms.Length != 0 && _tree.Nodes.Count == 0;
            _title.Text = noMatch ? "没有找到“" + string.Join(" ", _terms) + "”" : _entries.Count == 0 ? "暂无内容" : "请选择左侧条目";
            _description.Text = noMatch ? "换个关键词试试（按 Esc 清除搜索）。库里没有的，可以点“导入文件”导入，或在对弈页走好后点“从当前对局添加”。"
                : _entries.Count == 0 ? "点击“导入文件”导入 PGN 棋谱（可一次导入多局），或在对弈页摆好、走好之后点“从当前对局添加”。" : "";
            _moves.Text = "";
            _preview.Position = new Position();
            _preview.LastMove = 0;
            return;
        }
        _title.Text = e.Name;
        // Falls back to the group name when there is no description.
        _description.Text = e.Description.Length > 0 ? e.Description : e.Collection;
        try
        {
            // The PGN is parsed on every selection; a FormatException shows its message in the
            // move box and clears the board.
            var game = Pgn.Read(e.Pgn);
            _moves.Text = FormatMoves(game);
            _moves.Select(0, 0);
            // 开局/古谱预览到最后一手；残局/杀法显示初始局面，从第一手开始复盘。
            if (_kind is LibraryKind.Endgame or LibraryKind.Mate) game.ToStart();
            else game.ToEnd();
            _preview.Position = game.Position;
            // The last move is highlighted only when the shown node has a parent; at the root, 0
            // means none.
            _preview.LastMove = game.Current.Parent is not null ? game.Current.Move : 0;
        }
        catch (FormatException ex) { _moves.Text = "棋谱无法解析：" + ex.Message; _preview.Position = new Position(); _preview.LastMove = 0; }
    }

    /// <summary>
    /// Builds the move-list text: the root comment, then the main line with each red move opening a
    /// numbered line and the black reply joined to it. Comments go on their own bracketed line, and
    /// a note about variations comes at the end.
    /// </summary>
    internal static string FormatMoves(Game game)
    {
        var sb = new StringBuilder();
        if (game.Root.Comment.Length > 0) sb.AppendLine(game.Root.Comment).AppendLine();
        foreach (var n in game.MainLine())
        {
            if (game.IsRedMove(n)) sb.Append($"{game.MoveNumber(n), 3}. {n.Notation}");
            else { if (n.Ply == 1) sb.Append($"{game.MoveNumber(n), 3}. ……　　"); sb.Append($"　{n.Notation}"); }
            if (n.Comment.Length > 0) sb.AppendLine().Append($"      〔{n.Comment.Replace("\n", " ")}〕");
            // A line break follows black moves and comments, so an uncommented red move shares its
            // line with the black reply.
            if (!game.IsRedMove(n) || n.Comment.Length > 0) sb.AppendLine();
        }
        int variations = game.CountVariations();
        if (variations > 0) sb.AppendLine().Append($"（另有 {variations} 个变招，载入棋盘后可用“变招”按钮查看）");
        // Converts newlines to CRLF for the TextBox; the second replace undoes the doubling of
        // line breaks that were already CRLF.
        return sb.ToString().Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
    }

    private void OpenSelected()
    {
        if (Selected is not { } e) return;
        try
        {
            var game = Pgn.Read(e.Pgn);
            // These headers let the receiver show the entry name, the library kind and the group,
            // with slashes shown as dots.
            game.Headers["Event"] = e.Name;
            game.Headers["Library"] = KindName;
            if (e.Collection.Length > 0) game.Headers["Site"] = e.Collection.Replace("/", " · ");
            // The flag is true only for openings.
            OpenRequested?.Invoke(game, _kind == LibraryKind.Opening);
        }
        catch (FormatException ex) { PaperBox.Tell(FindForm(), "载入", "棋谱无法解析：" + ex.Message, "知道了"); }
    }

    /// <summary>选中的开局让电脑按此开局走，开一局人机。</summary>
    public event Action<long>? AiOpeningRequested;
    private void AiOpeningSelected()
    {
        // Passes only the entry id; the receiver loads the opening itself.
        if (Selected is { } e) AiOpeningRequested?.Invoke(e.Id);
    }

    /// <summary>用棋谱的起始局面开一局人机（杀法练习：自己找杀、电脑防守）。</summary>
    public event Action<string, string, string>? PracticeRequested;

    /// <summary>请求打开“棋谱修炼”页（刚把杀法存进去，让用户确认）。</summary>
    public event Action? ShowRecordsRequested;

    /// <summary>把选中词条（或整组）存入棋谱库，进“棋谱修炼”复盘演练。</summary>
    private void SaveToRecords()
    {
        var node = _tree.SelectedNode;
        if (node is null) return;
        // 选中分组时存入其下（含二级分组）全部局；选中单局只存这一局。
        List<LibraryEntry> entries = node.Tag is LibraryEntry single ? [single] : [.. Descendants(node)];
        if (entries.Count == 0) return;
        // Only a multi-game save asks for confirmation.
        if (entries.Count > 1 && !PaperBox.Ask(FindForm(), "存入棋谱", $"把“{node.Text}”这一组 {entries.Count} 局都存入棋谱？", "存入", "取消")) return;
        int saved = 0; var failures = new List<string>();
        foreach (var e in entries)
        {
            try
            {
                var game = Pgn.Read(e.Pgn);
                game.Headers["Event"] = e.Name;
                game.Headers["Library"] = KindName;
                if (e.Collection.Length > 0) game.Headers["Site"] = e.Collection.Replace("/", " · ");
                // A missing Result header is stored as "*".
                var result = game.Headers.TryGetValue("Result", out var r) ? r : "*";
                _db.InsertGame(KindName + " · " + e.Name, "", "", result, game.MainLineIccs(), Pgn.Write(game));
                saved++;
            }
            catch (FormatException ex) { failures.Add(e.Name + "：" + ex.Message); }
        }
        // At most five failure lines are listed, though the count covers all of them.
        string msg = $"已存入棋谱 {saved} 局" + (failures.Count > 0 ? $"，{failures.Count} 局无法解析：\n" + string.Join("\n", failures.Take(5)) : "。")
            + "\n\n现在去“棋谱修炼”页查看吗？（双击载入后可逐步复盘）";
        if (PaperBox.Ask(FindForm(), "存入棋谱", msg, "去看看", "不用了")) ShowRecordsRequested?.Invoke();
    }

    /// <summary>
    /// Walks depth-first in tree order; group nodes have no tag, so only their children are
    /// yielded.
    /// </summary>
    private static IEnumerable<LibraryEntry> Descendants(TreeNode node)
    {
        foreach (TreeNode child in node.Nodes)
        {
            if (child.Tag is LibraryEntry e) yield return e;
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    /// <summary>选中的残局以该局面开一局网络棋战。</summary>
    public event Action<string, string>? NetPlayRequested;
    private void NetPlaySelected()
    {
        if (Selected is not { } e) return;
        try
        {
            var game = Pgn.Read(e.Pgn);
            // Sends only the start FEN and a label prefixed by the kind.
            NetPlayRequested?.Invoke(game.StartFen, (_kind == LibraryKind.Mate ? "杀法" : "残局") + " · " + e.Name);
        }
        catch (FormatException ex) { PaperBox.Tell(FindForm(), "网络对战", "棋谱无法解析：" + ex.Message, "知道了"); }
    }

    /// <summary>测试入口：走完“网络对战”按钮的 UI 路径。</summary>
    internal void NetPlaySelectedForTest() => NetPlaySelected();

    private void PracticeSelected()
    {
        if (Selected is not { } e) return;
        try
        {
            var game = Pgn.Read(e.Pgn);
            // Practice starts from the recorded start FEN, not the final position.
            PracticeRequested?.Invoke(game.StartFen, e.Name, KindName + " · 试下");
        }
        catch (FormatException ex) { PaperBox.Tell(FindForm(), "试下", "棋谱无法解析：" + ex.Message, "知道了"); }
    }

    /// <summary>
    /// May contain duplicates and empty strings; it is passed as-is to the dialogs.
    /// </summary>
    private IEnumerable<string> Collections => _entries.Select(e => e.Collection);

    private void AddFromCurrent()
    {
        var game = _currentGame();
        // Refuses only when there are no moves and the standard start position; a set-up position
        // with no moves can still be added.
        if (!game.HasMoves && game.IsStandardStart) { PaperBox.Tell(FindForm(), "添加", "当前对局还没有着法。", "知道了"); return; }
        // The suggested name is the first four move notations joined by spaces.
        var line = string.Join(" ", game.MainLine().Take(4).Select(n => n.Notation));
        // Defaults the group to the selected entry's group.
        using var form = new LibraryEntryDialog("添加到" + KindName, line, Selected?.Collection ?? "", "", Collections);
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        long id = _db.InsertLibrary(_kind, form.Collection, form.EntryName, form.Description, Pgn.Write(game), _entries.Count);
        // Reloads and selects the new entry by its returned id.
        Reload(id);
    }

    /// <summary>
    /// Must stay in step with the titles in the constructor's switch.
    /// </summary>
    private string KindName => _kind switch { LibraryKind.Opening => "开局布阵", LibraryKind.Classic => "古谱功法", LibraryKind.Endgame => "残局破阵", LibraryKind.Mate => "基本杀法", _ => "飞刀陷阱" };

    private void EditSelected()
    {
        if (Selected is not { } e) return;
        using var form = new LibraryEntryDialog("编辑", e.Name, e.Collection, e.Description, Collections);
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Editing changes only the group, name and description; the stored PGN is left as it is.
        _db.UpdateLibrary(e.Id, form.Collection, form.EntryName, form.Description);
        Reload(e.Id);
    }

    private void DeleteSelected()
    {
        if (Selected is not { } e) return;
        if (!PaperBox.Ask(FindForm(), "删除", "删除「" + e.Name + "」？", "删除", "取消")) return;
        _db.DeleteLibrary(e.Id);
        // No id is given, so the first leaf becomes selected.
        Reload();
    }

    private void Import()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "导入到" + KindName,
            Filter = "棋谱文件 (*.pgn;*.txt;*.dpxq)|*.pgn;*.txt;*.dpxq|所有文件 (*.*)|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // 分组默认用文件名，导入前可改（改掉手机复制来的「(1)」这类名字）。
        string group = dlg.FileNames.Length == 1 ? Path.GetFileNameWithoutExtension(dlg.FileName) : KindName;
        // A cancelled prompt gives null, and the import is abandoned.
        if (TextPromptDialog.Ask(FindForm(), "导入", "分组名称：", group) is not { } name) return;
        // lastId lets Reload select the last imported entry.
        var (count, failures, lastId) = LibraryImporter.ImportFiles(_db, _kind, name, dlg.FileNames);
        Reload(lastId);
        RecordsPage.ShowImportSummary(FindForm(), count, failures);
    }

    private void ImportFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "选择棋谱文件夹（支持 PGN、东萍 DhtmlXQ），每个子文件夹导入为" + KindName + "的一个分组",
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The wait cursor is reset in finally, even if the import throws.
        Cursor = Cursors.WaitCursor;
        try
        {
            var (count, skipped, lastId) = LibraryImporter.ImportFolder(_db, _kind, dlg.SelectedPath);
            Reload(lastId);
            RecordsPage.ShowImportSummary(FindForm(), count, skipped);
        }
        finally { Cursor = Cursors.Default; }
    }
}
