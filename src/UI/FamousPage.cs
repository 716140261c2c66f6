/*
 * Shows a WinForms page for browsing, previewing, importing, editing and deleting the famous-game
 * records in the database. Reload builds a tree whose nodes carry Filter tags. Selecting a node
 * runs Query, which fills the list through Fill, and selecting a list row runs ShowSelected to
 * parse the stored PGN into the preview board and move text. OpenSelected passes a parsed game,
 * with headers rewritten from the record, to OpenRequested subscribers. The import and add paths
 * convert games with FromGame, insert them as a batch, then call Reload with the new group's
 * filter so the tree is rebuilt and that group reselected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Chess.Core;

namespace Chess.UI;

internal sealed class FamousPage : UserControl
{
    /// <summary>
    /// Category used for everything imported or added on this page; Reload also files records with
    /// an empty category under this name.
    /// </summary>
    const string MyImports = "我的导入";
    readonly Chess.Data.ChessDb _db;
    /// <summary>
    /// Callback that returns the game currently on the play board; AddFromCurrent reads it when it
    /// is clicked instead of holding a copy.
    /// </summary>
    readonly Func<Game> _currentGame;
    /// <summary>
    /// Set by the first Reload, so the tree is built once on first display rather than every time
    /// the page becomes visible.
    /// </summary>
    bool _loaded;
    readonly TreeView _tree = new() { BorderStyle = BorderStyle.None, Font = Theme.Font(10.5f), ItemHeight = (int)(Theme.Font(10.5f).Height * 1.75), HideSelection = false, ShowLines = false };
    readonly ListView _list = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, BorderStyle = BorderStyle.None, Font = Theme.Font(10) };
    readonly TextBox _search = new() { Font = Theme.Font(10.5f), PlaceholderText = "搜索棋手、赛事、开局、年份，空格分隔多个词（如：胡荣华 五羊杯）" };
    readonly Label _count = new() { Dock = DockStyle.Top, Height = Theme.S(28), ForeColor = Theme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    readonly Label _title = new() { Dock = DockStyle.Top, Height = Theme.S(34), Font = Theme.Font(13, FontStyle.Bold), ForeColor = Theme.Text, AutoEllipsis = true };
    readonly Label _info = new() { Dock = DockStyle.Top, Height = Theme.S(112), Font = Theme.Font(10), ForeColor = Theme.TextMuted };
    readonly XiangqiBoard _preview = new() { Interactive = false, Dock = DockStyle.Fill };
    readonly TextBox _moves = new()
        { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Subtle, Font = Theme.Font(10.5f) };
    /// <summary>
    /// Rows of the last Fill, in list order. ShowSelected reads its count to choose the empty-state
    /// title, and Search reads it for the result count.
    /// </summary>
    List<Chess.Data.FamousGame> _games = [];
    /// <summary>
    /// Group list from the last Reload, passed to FamousGameDialog so it can offer the existing
    /// categories and collections.
    /// </summary>
    List<Chess.Data.FamousGroup> _groups = [];

    public FamousPage(Chess.Data.ChessDb db, Func<Game> currentGame)
    {
        _db = db;
        _currentGame = currentGame;
        BackColor = Theme.Window;
        Dock = DockStyle.Fill;

        // The handlers are bound directly, so every button acts on whatever list row is selected
        // when it is clicked.
        var buttons = new ButtonBar();
        buttons.Add("\uE8E5", "载入棋盘", OpenSelected, ButtonKind.Primary);
        buttons.Add("\uE8B5", "导入文件", Import, ButtonKind.Flat);
        buttons.Add("\uE838", "导入文件夹", ImportFolder, ButtonKind.Flat);
        buttons.Add("\uE710", "从当前对局添加", AddFromCurrent, ButtonKind.Flat);
        buttons.Add("\uE70F", "编辑信息", EditSelected, ButtonKind.Flat);
        buttons.Add("\uE74D", "删除", DeleteSelected, ButtonKind.Flat);

        var left = new CardPanel { Dock = DockStyle.Left, Width = Theme.S(290), Padding = Theme.S(8, 10, 8, 10) };
        _tree.Dock = DockStyle.Fill;
        // Only nodes that carry a Filter trigger a query; the "名家" root and the era bands have no
        // tag, so selecting them leaves the list unchanged.
        _tree.AfterSelect += (_, e) => { if (e.Node?.Tag is Filter f) Query(f, null); };
        left.Controls.Add(_tree);

        var center = new CardPanel { Dock = DockStyle.Fill, Padding = Theme.S(10, 10, 10, 10) };
        var searchBar = new Panel { Dock = DockStyle.Top, Height = Theme.S(40), BackColor = Theme.Card };
        _search.Dock = DockStyle.Fill;
        // SuppressKeyPress stops Enter from also reaching the single-line box as a keystroke;
        // Search then runs on the trimmed text.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } };
        var go = new IconButton("\uE721", "搜索", ButtonKind.Toolbar) { Dock = DockStyle.Right, Width = Theme.S(96) };
        go.Click += (_, _) => Search();
        searchBar.Controls.Add(_search);
        searchBar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(8), BackColor = Theme.Card });
        searchBar.Controls.Add(go);
        _list.Dock = DockStyle.Fill;
        foreach (var (name, width) in new[] { ("对局时间", 88), ("对局", 190), ("出处", 130), ("开局", 96) })
            _list.Columns.Add(name, Theme.S(width));
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        _list.DoubleClick += (_, _) => OpenSelected();
        // Each Fill-docked control is added before the edge-docked ones around it, so the bars and
        // labels take their space first and the list fills what remains.
        center.Controls.Add(_list);
        center.Controls.Add(new Panel { Dock = DockStyle.Top, Height = Theme.S(8), BackColor = Theme.Card });
        center.Controls.Add(searchBar);
        center.Controls.Add(_count);

        var right = new CardPanel { Dock = DockStyle.Right, Width = Theme.S(430), Padding = Theme.S(16, 12, 16, 12) };
        var boardHost = new Panel { Dock = DockStyle.Top, Height = Theme.S(380), BackColor = Theme.Card };
        _preview.BackColor = Theme.Card;
        _preview.Style = BoardStyle.Bamboo;
        boardHost.Controls.Add(_preview);
        _moves.Dock = DockStyle.Fill;
        right.Controls.Add(_moves);
        right.Controls.Add(new Panel { Dock = DockStyle.Top, Height = Theme.S(8), BackColor = Theme.Card });
        right.Controls.Add(boardHost);
        right.Controls.Add(_info);
        right.Controls.Add(_title);

        // Panels go into the wrapper in the same order: centre first, so it fills the width left
        // by the right card, the left tree and the two spacers.
        var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window };
        wrap.Controls.Add(center);
        wrap.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(12), BackColor = Theme.Window });
        wrap.Controls.Add(right);
        wrap.Controls.Add(new Panel { Dock = DockStyle.Left, Width = Theme.S(12), BackColor = Theme.Window });
        wrap.Controls.Add(left);

        Controls.Add(wrap);
        Controls.Add(buttons);
        Controls.Add(new PageHeader("经典名局", "近代名手、名家专集、历届大赛的名局，记录对局时间、双方棋手和出处。可按棋手、赛事、开局搜索，也可以导入自己的棋谱。"));

        // Lazy first load; after that, only the import, add, edit and delete actions call Reload.
        VisibleChanged += (_, _) => { if (Visible && !_loaded) Reload(); };
    }

    // ---------- 数据 ----------

    // 左侧分组：{ 类别, 子分组, 棋手 }
    sealed record Filter(string? Category, string? Collection, string? Player);

    /// <summary>
    /// Raised with a parsed game whose headers come from the record; OpenSelected always passes
    /// false as the second argument.
    /// </summary>
    public event Action<Game, bool>? OpenRequested;

    /// <summary>
    /// Rebuilds the tree and tries to reselect the same filter. With no keep argument it falls back
    /// to the selected node's tag; Filter is a record, so the == tests below compare by value.
    /// selectId is applied only when that filter is found again.
    /// </summary>
    void Reload(long? selectId = null, Filter? keep = null)
    {
        _loaded = true;
        keep ??= _tree.SelectedNode?.Tag as Filter;
        _groups = _db.GetFamousGroups();

        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        TreeNode? restore = null;

        // 「名家」：按年代分组的棋手
        var counts = _db.CountFamousByPlayers(Chess.Data.FamousPlayers.All);
        // The player tree is filled from the fixed name list. An era band is created only when one
        // of its players has a game, and the root node is removed if no band was made.
        var era = _tree.Nodes.Add("名家");
        foreach (var (title, players) in Chess.Data.FamousPlayers.ByEra)
        {
            TreeNode? band = null;
            foreach (var p in players)
            {
                int n = counts[p];
                if (n == 0) continue;
                band ??= era.Nodes.Add(title);
                var node = band.Nodes.Add($"{p}（{n}）");
                node.Tag = new Filter(null, null, p);
                // A player filter has only Player set, so it can match a kept player selection but
                // never a category or group selection.
                if (keep == (Filter)node.Tag) restore = node;
            }
        }
        if (era.Nodes.Count == 0) era.Remove();

        // 其余类别：每个来源一个文件夹，里面按子分组
        foreach (var src in _groups.GroupBy(g => g.Category.Length > 0 ? g.Category : MyImports))
        {
            var node = _tree.Nodes.Add($"{src.Key}（{src.Sum(g => g.Count)}）");
            // Uses the display key: 我的导入 also holds the groups whose category is empty, and
            // Query lists those with it.
            node.Tag = new Filter(src.Key, null, null);
            if (keep == (Filter)node.Tag) restore = node;
            foreach (var g in src)
            {
                var child = node.Nodes.Add($"{(g.Collection.Length > 0 ? g.Collection : "未分组")}（{g.Count}）");
                // Children keep the record's real category, which may be empty, so a group query
                // still matches the stored value.
                child.Tag = new Filter(g.Category, g.Collection, null);
                if (keep == (Filter)child.Tag) restore = child;
            }
        }

        if (_tree.Nodes.Count > 0) _tree.Nodes[0].Expand();
        _tree.EndUpdate();

        // Setting SelectedNode raises AfterSelect, which queries and fills the list and selects
        // its first row. SelectId then moves the selection to the wanted record if it is among
        // those rows.
        if (restore != null) { _tree.SelectedNode = restore; if (selectId != null) SelectId(selectId.Value); return; }
        // Default pick: the first child of the first top-level node, or that child's first player
        // when it is an era band.
        if (_tree.Nodes.Count > 0 && _tree.Nodes[0].Nodes.Count > 0)
        {
            var first = _tree.Nodes[0].Nodes[0];
            _tree.SelectedNode = first.Nodes.Count > 0 ? first.Nodes[0] : first;
        }
        else
            Fill([], "还没有名局。点“导入文件 / 导入文件夹”导入 PGN 或东萍棋谱，或在对弈页走完后点“从当前对局添加”。");
    }

    /// <summary>
    /// Queries with a limit of Cap rows. For the top-level imports folder, records with an empty
    /// category are queried too and appended, because Reload shows them in that folder; the
    /// combined list can therefore be longer than Cap.
    /// </summary>
    void Query(Filter f, string? keyword)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            const int Cap = 3000;                      // 单次最多 3000 局
            var list = _db.QueryFamous(f.Category, f.Collection, f.Player, keyword, Cap);
            if (f.Category == MyImports && f.Collection == null) list.AddRange(_db.QueryFamous("", null, f.Player, keyword, Cap));
            // The status shows the most specific part of the filter: player, then collection, then
            // category. The all-null filter used by Search gives "全部".
            var where = f.Player ?? f.Collection ?? f.Category ?? "全部";
            string status = list.Count >= Cap ? $"{where}：只列出前 {Cap} 局，可用搜索缩小范围" : $"{where}：{list.Count} 局";
            Fill(list, status);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    void Search()
    {
        var k = _search.Text.Trim();
        // An empty search box re-runs the selected tree filter instead of searching everything.
        if (k.Length == 0) { if (_tree.SelectedNode?.Tag is Filter f) Query(f, null); return; }
        const int Cap = 3000;
        // A keyword search ignores the tree and covers all records. The count label set by Query
        // is then replaced with wording about the search; for example, 3000 results give the "超过"
        // message.
        Query(new Filter(null, null, null), k);
        _count.Text = _games.Count >= Cap ? $"搜索“{k}”：超过 {Cap} 局，只列出前 {Cap} 局，可再加关键词" : $"搜索“{k}”：{_games.Count} 局";
    }

    /// <summary>
    /// Replaces _games and the rows. Selecting row 0 raises SelectedIndexChanged, which updates the
    /// detail panel; an empty list gets an explicit ShowSelected call so the old details are
    /// cleared.
    /// </summary>
    void Fill(List<Chess.Data.FamousGame> games, string status)
    {
        _games = games;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var g in games)
        {
            // Each row stores its record in Tag, which the Selected property and SelectId read.
            // The source column falls back to the collection when there is no event.
            var item = new ListViewItem([g.Date, g.Matchup, g.Event.Length > 0 ? g.Event : g.Collection, g.Opening])
            { Tag = g, ToolTipText = g.Title };
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        _count.Text = status;
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
        else ShowSelected();
    }

    /// <summary>
    /// Linear scan of the visible rows; an id that is not in the current list leaves the selection
    /// unchanged.
    /// </summary>
    void SelectId(long id)
    {
        foreach (ListViewItem item in _list.Items)
            if (item.Tag is Chess.Data.FamousGame g && g.Id == id) { item.Selected = true; item.EnsureVisible(); return; }
    }

    Chess.Data.FamousGame? Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as Chess.Data.FamousGame : null;

    void ShowSelected()
    {
        var g = Selected;
        // No selection: clear the text and reset the board to a new Position with no last-move
        // highlight.
        if (g == null)
        {
            _title.Text = _games.Count == 0 ? "暂无对局" : "请选择对局";
            _info.Text = "";
            _moves.Text = "";
            _preview.Position = new Position();
            _preview.LastMove = 0;
            return;
        }
        _title.Text = g.Matchup;
        var lines = new List<string>();
        if (g.Title.Length > 0 && g.Title != g.Matchup) lines.Add(g.Title);
        string units = g.RedTeam.Length > 0 || g.BlackTeam.Length > 0 ? $"（{g.RedTeam} 对 {g.BlackTeam}）" : "";
        if (g.Date.Length > 0) lines.Add("对局时间：" + g.Date);
        lines.Add("出处：" + (g.Event.Length > 0 ? g.Event : g.Collection)
            + (g.Round.Length > 0 ? " · " + g.Round : "") + (g.Place.Length > 0 ? " · " + g.Place : ""));
        if (g.Opening.Length > 0) lines.Add("开局：" + g.Opening);
        if (units.Length > 0) lines.Add("单位：" + units.Trim('（', '）'));
        if (g.Remark.Length > 0) lines.Add("备注：" + g.Remark);
        _info.Text = string.Join("\n", lines);

        try
        {
            // The PGN is read again from the database on each selection. The board shows the final
            // position, and LastMove stays 0 when the game is still at its root node with no
            // moves.
            var game = Chess.Core.Pgn.Read(_db.GetFamousPgn(g.Id));
            _moves.Text = LibraryPage.FormatMoves(game);
            _moves.Select(0, 0);                           // 把光标放回开头
            game.ToEnd();
            _preview.Position = game.Position;
            _preview.LastMove = game.Current.Parent != null ? game.Current.Move : 0;
        }
        catch (FormatException e)
        {
            _moves.Text = "棋谱无法解析：" + e.Message;
            _preview.Position = new Position();
            _preview.LastMove = 0;
        }
    }

    /// <summary>
    /// Parses the stored PGN again and overwrites its headers with the edited record fields, so the
    /// opened game matches what the page shows rather than the tags saved at import.
    /// </summary>
    void OpenSelected()
    {
        var g = Selected;
        if (g == null) return;
        try
        {
            var game = Chess.Core.Pgn.Read(_db.GetFamousPgn(g.Id));
            // 头信息以库里的记录为准
            void Set(string key, string value) { if (value.Length > 0) game.Headers[key] = value; else game.Headers.Remove(key); }
            game.Headers["Library"] = "经典名局";
            game.Headers["Event"] = g.Title.Length > 0 ? g.Title : g.Matchup;
            Set("Red", g.Red); Set("Black", g.Black);
            // A "*" result counts as unknown, so the Result header is removed rather than written.
            Set("Result", g.Result == "*" ? "" : g.Result);
            Set("Date", g.Date); Set("Site", g.Event.Length > 0 ? g.Event : g.Collection);
            Set("Round", g.Round); Set("Opening", g.Opening);
            OpenRequested?.Invoke(game, false);
        }
        catch (FormatException e) { PaperBox.Tell(FindForm(), "载入", "棋谱无法解析：" + e.Message, "知道了"); }
    }

    // ---------- 从文件 / 当前对局添加 ----------

    internal static Chess.Data.FamousGame FromGame(Game game, string name, string category, string collection)
    {
        // Missing headers become "". The event is Site when Event only repeats the game name; an
        // event equal to the name is dropped. For example, Event "X", Site "Y" and name "X" give
        // "Y", and Event "X" with no Site gives "".
        string H(string key) => game.Headers.TryGetValue(key, out var v) ? v.Trim() : "";
        var event_ = H("Site").Length > 0 && H("Event") == name ? H("Site") : H("Event");
        if (event_ == name) event_ = "";
        return new Chess.Data.FamousGame(
            0, category, collection, name,
            H("Red"), H("Black"), H("RedTeam"), H("BlackTeam"),
            H("Date"), event_, H("Round"), H("Place"),
            H("Result") is { Length: > 0 } r ? r : "*", H("Opening"), H("Remark"), -1)
        { Pgn = Chess.Core.Pgn.Write(game) };
    }

    /// <summary>
    /// The group name is the file's base name for a single file and "导入的名局" for several files.
    /// Skipped entries from every file are collected for the summary.
    /// </summary>
    void Import()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "导入名局",
            Filter = "棋谱文件 (*.pgn;*.txt;*.dpxq)|*.pgn;*.txt;*.dpxq|所有文件 (*.*)|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        var items = new List<Chess.Data.FamousGame>();
        var skipped = new List<string>();
        string group = dlg.FileNames.Length == 1
            ? Path.GetFileNameWithoutExtension(dlg.FileName) : "导入的名局";
        foreach (var path in dlg.FileNames)
        {
            var (games, skip) = Chess.Core.GameFiles.Load(path);
            skipped.AddRange(skip);
            items.AddRange(games.Select(x => FromGame(x.Game, x.Title, MyImports, group)));
        }

        // A single game is reviewed in the full dialog, with Pgn copied back onto its result;
        // several games only get a shared collection name. Cancelling either one aborts before
        // anything is inserted.
        if (items.Count == 1)
        {
            using var form = new FamousGameDialog("导入名局", items[0], _groups);
            if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
            items[0] = form.Result with { Pgn = items[0].Pgn };
        }
        else if (items.Count > 1)
        {
            var name = TextPromptDialog.Ask(FindForm(), "导入名局",
                $"共 {items.Count} 局，放到“{MyImports}”下的分组：", group);
            if (name == null) return;
            items = items.Select(g => g with { Collection = name }).ToList();
        }

        // When nothing was parsed, no insert or reload happens, but the summary still lists what
        // was skipped.
        long? newId = items.Count > 0 ? _db.InsertFamousBatch(items) : null;
        if (items.Count > 0) Reload(newId, new Filter(items[0].Category, items[0].Collection, null));
        RecordsPage.ShowImportSummary(FindForm(), items.Count, skipped);
    }

    void ImportFolder()
    {
        // Every game in a folder goes into a collection named after that folder.
        using var dlg = new FolderBrowserDialog { Description = "选择棋谱文件夹（支持 PGN、东萍 DhtmlXQ），每个子文件夹导入为一个分组", UseDescriptionForTitle = true };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            var items = new List<Chess.Data.FamousGame>();
            var skipped = new List<string>();
            // The selected folder comes first, then its subfolders sorted case-insensitively, so
            // the group order stays the same on each run.
            var folders = new[] { dlg.SelectedPath }.Concat(Chess.Core.GameFiles.SubfoldersIn(dlg.SelectedPath).OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
            foreach (var dir in folders)
                foreach (var f in Chess.Core.GameFiles.FilesIn(dir))
                {
                    var (games, skip) = Chess.Core.GameFiles.Load(f);
                    // 跳过的条目前面加上文件夹名
                    skipped.AddRange(skip.Select(e => "[" + Path.GetFileName(dir) + "] " + e));
                    items.AddRange(games.Select(x => FromGame(x.Game, x.Title, MyImports, Path.GetFileName(dir))));
                }
            long? newId = items.Count > 0 ? _db.InsertFamousBatch(items) : null;
            // Reselects the group of the last game inserted, which belongs to the last folder that
            // produced any games.
            if (items.Count > 0) Reload(newId, new Filter(MyImports, items[^1].Collection, null));
            RecordsPage.ShowImportSummary(FindForm(), items.Count, skipped);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    void AddFromCurrent()
    {
        var cur = _currentGame();
        // A game with no moves cannot be added. The suggested name is the Event header, or else
        // the first four main-line moves joined by spaces.
        if (!cur.HasMoves) { PaperBox.Tell(FindForm(), "添加", "当前对局还没有着法。", "知道了"); return; }
        var suggest = cur.Headers.TryGetValue("Event", out var e) && e.Length > 0
            ? e : string.Join(" ", cur.MainLine().Take(4).Select(n => n.Notation));
        var g = FromGame(cur, suggest, MyImports, "我的名局");
        using var form = new FamousGameDialog("添加到经典名局", g, _groups);
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The dialog result does not carry the PGN, so the one from the current game is reattached
        // before the insert.
        var final = form.Result with { Pgn = g.Pgn };
        long id = _db.InsertFamousBatch([final]);
        Reload(id, new Filter(final.Category, final.Collection, null));
    }

    void EditSelected()
    {
        var g = Selected;
        if (g == null) return;
        using var form = new FamousGameDialog("编辑对局信息", g, _groups);
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Only the record's fields change. Reload keeps the current tree filter, so the edited
        // game is reselected only if it still matches that filter.
        _db.UpdateFamousInfo(form.Result);
        Reload(g.Id);
    }

    void DeleteSelected()
    {
        var g = Selected;
        if (g == null) return;
        // Asks for confirmation first. After the delete, Reload keeps the current filter and
        // selects the first remaining row.
        if (!PaperBox.Ask(FindForm(), "删除", "删除「" + g.Matchup + "」？", "删除", "取消", false)) return;
        _db.DeleteFamous(g.Id);
        Reload();
    }
}
