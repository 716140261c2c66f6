/*
 * Builds and drives the move-list tab: a grid showing the displayed line, a comment box bound to
 * the current move, and a column of action buttons, plus keyboard navigation and timer-driven
 * replay. Grid clicks, menu items and keys move the cursor through _game and then call AfterChange
 * to redraw, while RebuildMoveList refills the grid from _game.DisplayLine. The variations menu
 * combines sibling moves with candidate moves from two opening sources. Its ranking entry searches
 * every legal move with the engine and shows a second menu. RankAlternatives waits for any running
 * search held in _task before it starts its own, and it stores each new search there in turn.
 */
using System.Text;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

internal sealed partial class PlayPage : UserControl
{
    /// <summary>
    /// When set, ShowVariations and RankAlternatives pass it the menu item texts and dispose the
    /// menu instead of showing it.
    /// </summary>
    internal Action<List<string>> VariationMenuForTest { get; set; }

    /// <summary>
    /// True unless AlternativesFrom finds one of its blocking states.
    /// </summary>
    internal bool CanOfferAlternativesForTest => AlternativesFrom(_game.Current) != null;

    /// <summary>
    /// Runs once per replay tick and advances one move. At the end of the line it stops the timer,
    /// reschedules the engine and refreshes the status instead of calling AfterChange.
    /// </summary>
    private void ReplayStep()
    {
        if (!_game.Forward())
        {
            StopReplay();
            ScheduleEngine(false);
            UpdateStatus();
            return;
        }
        AfterChange(false, false);
    }

    private void StopReplay()
    {
        // Returns early when the replay timer is not running, so the button's glyph and text are
        // reset only on a real stop.
        if (!_replayTimer.Enabled) return;
        _replayTimer.Stop();
        _replayButton.Glyph = "\uE768";
        _replayButton.Text = "回放";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Navigation keys are taken only while none of the three text inputs has focus, so typing
        // in them keeps normal caret movement.
        if (!_comment.Focused && !_fenBox.Focused && !_chatInput.Focused)
        {
            switch (keyData)
            {
                case Keys.Left:
                    Navigate(g => g.Back());
                    // Returning true marks the key as handled, so base.ProcessCmdKey never sees
                    // it.
                    return true;
                case Keys.Right:
                    Navigate(g => g.Forward());
                    return true;
                case Keys.Home:
                    // ToStart and ToEnd return nothing, so the lambda returns true to give
                    // Navigate the same bool-returning shape as Back and Forward.
                    Navigate(g => { g.ToStart(); return true; });
                    return true;
                case Keys.End:
                    Navigate(g => { g.ToEnd(); return true; });
                    return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private IconButton BuildMovesTab()
    {
        var column = new Panel { Dock = DockStyle.Right, Width = Theme.S(150), BackColor = Theme.Card,
                                 Padding = Theme.S(10, 0, 0, 0) };
        var variations = new IconButton("\uE8AB", "变招", ButtonKind.Outline);
        (IconButton Button, Action Click)[] buttons =
        {
            (_moveNowButton = new IconButton("\uE945", "立即走棋", ButtonKind.Primary), MoveNow),
            (variations, ShowVariations),
            (_hintButton = new IconButton("\uEA80", "显示着法", ButtonKind.Toolbar)
                { GlyphColor = Color.FromArgb(245, 170, 20), Selected = _hintOn }, ShowHint),
            (_clearVariationsButton = new IconButton("\uE74D", "清空变招", ButtonKind.Flat), ClearVariations),
            (new IconButton("\uEDE1", "导出棋谱", ButtonKind.Flat), ExportPgn),
            (new IconButton("\uE8C8", "复制局面", ButtonKind.Flat), CopyFen),
            (_previewButton = new IconButton("\uE768", "局面推演", ButtonKind.Flat), TogglePreview),
            (new IconButton("\uE721", "漏招分析", ButtonKind.Flat), () => ShowBlunders(null)),
            (new IconButton("\uE734", "棋局点评", ButtonKind.Flat), ShowGameReport),
        };
        // The array order becomes the stacking order, because the Layout handler places the
        // controls in the order they were added.
        foreach (var (button, click) in buttons)
        {
            button.Height = Theme.S(44);
            button.Click += (_, _) => click();
            column.Controls.Add(button);
        }
        column.Layout += (_, _) =>
        {
            int count = column.Controls.Count;
            int gap = Theme.S(8);
            // Splits the height evenly among the buttons. Example at scale 1 with 9 buttons: 500
            // px gives (500 − 64) / 9 = 48, which the clamp lowers to 44. 300 px gives 26, which
            // is under 36, so the gap drops to 4 and the height becomes (300 − 32) / 9 = 29.
            // Math.Max avoids dividing by zero when the column is empty.
            int height = (column.ClientSize.Height - gap * (count - 1)) / Math.Max(1, count);
            if (height < Theme.S(36))
                height = (column.ClientSize.Height - (gap = Theme.S(4)) * (count - 1)) / Math.Max(1, count);
            height = Math.Clamp(height, Theme.S(24), Theme.S(44));
            int top = 0;
            foreach (Control c in column.Controls)
            {
                // Manual SetBounds ignores Padding, so the left padding is applied here as the x
                // offset and taken off the width.
                c.SetBounds(column.Padding.Left, top, column.ClientSize.Width - column.Padding.Left, height);
                top += height + gap;
            }
        };
        _previewTimer.Tick += (_, _) => PreviewTick();

        var commentHost = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(92), BackColor = Theme.Card,
                                      Padding = Theme.S(0, 8, 0, 0) };
        _comment.Dock = DockStyle.Fill;
        _comment.Multiline = true;
        _comment.ScrollBars = ScrollBars.Vertical;
        _comment.Font = Theme.Font(10f, FontStyle.Regular);
        _comment.BorderStyle = BorderStyle.FixedSingle;
        _comment.PlaceholderText = "本步注释（可编辑，随棋谱保存）";
        _comment.TextChanged += (_, _) =>
        {
            // UpdateComment raises _suppressComment while it loads text, so only user edits are
            // written back. The text is stored trimmed on the current node.
            if (!_suppressComment) _game.Current.Comment = _comment.Text.Trim();
        };
        commentHost.Controls.Add(_comment);

        Theme.StyleGrid(_grid);
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "步数", FillWeight = 22f, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "红方", FillWeight = 39f, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = "黑方", FillWeight = 39f, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            DataGridViewRow row = _grid.Rows[e.RowIndex];
            // A click on the number column selects the red move of that row, or the black move
            // when the red cell carries no node (a row that starts with "…").
            object tag = e.ColumnIndex < 1 ? row.Cells[1].Tag ?? row.Cells[2].Tag : row.Cells[e.ColumnIndex].Tag;
            // Cells without a MoveNode tag, such as an empty black cell, do nothing.
            if (tag is not MoveNode node) return;
            StopReplay();
            _game.GoTo(node);
            AfterChange(false, false);
            StartReview(null, false);
        };
        _grid.CellPainting += PaintGradeBadge;
        _movesTab.Controls.Add(_grid);
        _movesTab.Controls.Add(commentHost);
        _movesTab.Controls.Add(column);
        return variations;
    }

    private void RebuildMoveList()
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        DataGridViewCell currentCell = null;
        // A new row starts at every red move. A black move that opens the line gets a row of its
        // own with "…" in the red column. Example: a line starting with black's move 5 gives the
        // row "5", "…", and the move goes in the black column.
        foreach (MoveNode node in _game.DisplayLine())
        {
            bool red = _game.IsRedMove(node);
            if (red || _grid.Rows.Count == 0)
            {
                int index = _grid.Rows.Add(_game.MoveNumber(node).ToString(), red ? "" : "…", "");
                _grid.Rows[index].Cells[0].Style.ForeColor = Theme.TextMuted;
            }
            DataGridViewCell cell = _grid.Rows[_grid.Rows.Count - 1].Cells[red ? 1 : 2];
            // Appends markers when the node has variations or a non-empty comment.
            string marks = (node.HasVariations ? " ◆" : "") + (node.Comment.Length > 0 ? " ✎" : "");
            cell.Value = node.Notation + marks;
            cell.Tag = node;
            // Remembered so the current move can be selected after the grid is refilled.
            if (node == _game.Current) currentCell = cell;
        }
        _grid.ClearSelection();
        if (currentCell != null)
        {
            _grid.CurrentCell = currentCell;
            currentCell.Selected = true;
        }
        else if (_grid.Rows.Count > 0)
        {
            // When the current node is not among the shown moves, for instance at the root,
            // nothing is selected and the grid scrolls back to the top.
            _grid.CurrentCell = null;
            _grid.FirstDisplayedScrollingRowIndex = 0;
        }
        _grid.ResumeLayout();
    }

    private void UpdateComment()
    {
        // Setting Text raises TextChanged, so the flag stops the handler from writing the same
        // text back to the node.
        _suppressComment = true;
        _comment.Text = _game.Current.Comment;
        _suppressComment = false;
    }

    private void ShowVariations()
    {
        if (RejectInNetGame("网络对弈中不能切换变招。")) return;
        MoveNode node = _game.Current;
        // At the root there is no parent, so the root's own children serve as the list of
        // alternatives.
        List<MoveNode> siblings = node.Parent?.Children ?? _game.Root.Children;
        MoveNode from = AlternativesFrom(node);
        // from differs from node only when node has a parent. Next-move suggestions therefore need
        // a current move and a game that is not over.
        MoveNode next = from != null && from != node && _gameOver == null ? node : null;
        // With no other sibling and no alternatives allowed, the user is told how variations are
        // created and no menu is built.
        if (siblings.Count <= 1 && from == null)
        {
            Info("这一步没有变招。\n\n回到任意一步，走出与记录不同的着法，就会自动生成变招。");
            return;
        }
        var menu = new ContextMenuStrip { Font = Theme.Font(10.5f, FontStyle.Regular) };
        // The Count > 1 test means a single recorded move adds no variation entries.
        for (int k = 0; k < siblings.Count && siblings.Count > 1; k++)
        {
            MoveNode alt = siblings[k];
            // Index 0 is labelled as the main line, and the entry for the current node is checked.
            var item = new ToolStripMenuItem((k == 0 ? "主变" : $"变招 {k}") + "：" + alt.Notation) { Checked = alt == node };
            item.Click += (_, _) =>
            {
                _game.GoTo(alt);
                AfterChange(false, false);
            };
            menu.Items.Add(item);
        }
        // Promotion is offered only for a node that has a parent and is not already its first
        // child.
        if (node.Parent != null && node.Parent.Children[0] != node)
        {
            menu.Items.Add(new ToolStripSeparator());
            var promote = new ToolStripMenuItem("把当前变招设为主变");
            promote.Click += (_, _) =>
            {
                _game.Promote(node);
                AfterChange(false, false);
            };
            menu.Items.Add(promote);
        }
        // Suggestions for the next move come first when the side to move is human. Otherwise they
        // follow the suggestions for the current move.
        bool nextFirst = next != null && !IsComputerSide(_game.Position.Side);
        if (nextFirst) AddAlternatives(menu, next, true);
        if (from != null) AddAlternatives(menu, from, false);
        if (next != null && !nextFirst) AddAlternatives(menu, next, true);
        if (VariationMenuForTest != null)
        {
            VariationMenuForTest(menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? "").ToList());
            menu.Dispose();
            return;
        }
        ShowMenu(menu);
    }

    internal void ShowVariationsForTest() => ShowVariations();

    internal void RankNextForTest() => RankAlternatives(_game.Current, PositionAt(_game.Current), true);

    private void ShowMenu(ContextMenuStrip menu)
    {
        // Disposal is posted with BeginInvoke so it runs after the current event handling has
        // finished, not during the menu's own Closed event.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(_variationButton, new Point(0, _variationButton.Height));
    }

    private MoveNode AlternativesFrom(MoveNode node)
    {
        // Returns null in any of these states. Otherwise it returns the parent, which is the
        // position before the current move, or the node itself at the root.
        if (_net != null || InLobby || _viewMode || _previewPos != null) return null;
        if (_searching && _purpose == SearchPurpose.ComputerMove) return null;
        return node.Parent ?? node;
    }

    private string AlternativesTitle(MoveNode from, int side, bool isNext)
    {
        // The "computer" wording is used only when exactly one side is computer-controlled.
        bool computer = _computerRed != _computerBlack && IsComputerSide(side);
        if (isNext) return computer ? "电脑下一步可以走" : Piece.SideName(side) + "下一步可以走";
        if (computer) return "电脑换一种应法";
        // One wording is for replacing an existing move, the other for a root that has no moves
        // yet.
        return from.Parent != null || from.Children.Count != 0
            ? Piece.SideName(side) + "换一种走法"
            : Piece.SideName(side) + "可以这样走";
    }

    private void AddAlternatives(ContextMenuStrip menu, MoveNode from, bool isNext = false)
    {
        Position before = PositionAt(from);
        // Moves already in the tree are excluded from both sources.
        HashSet<int> tried = from.Children.Select(c => c.Move).ToHashSet();
        var candidates = new Dictionary<int, (int Games, int Weight)>();
        // A missing default source yields an empty sequence. IsLegal drops entries that are not
        // legal in this position.
        foreach (var (move, games) in HumanOpenings.Default?.Lookup(before.Hash) ?? Array.Empty<(int, int)>())
        {
            if (!tried.Contains(move) && before.IsLegal(move))
                candidates[move] = (games, 0);
        }
        // A book move sets the weight and keeps any game count already found for that move.
        foreach (BookMove book in OpeningBook.Default?.Probe(before) ?? new List<BookMove>())
        {
            if (!tried.Contains(book.Move))
                candidates[book.Move] = (candidates.TryGetValue(book.Move, out var known) ? known.Games : 0, book.Weight);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(AlternativesTitle(from, before.Side, isNext) + "：") { Enabled = false });
        // Sorted by game count, then by book weight, and cut to ten. Example: A (120, 0), B (0,
        // 50), C (120, 30) gives C, A, B.
        foreach (var (move, (games, _)) in candidates.OrderByDescending(kv => kv.Value.Games)
                                                     .ThenByDescending(kv => kv.Value.Weight)
                                                     .Take(10))
        {
            // Shows the game count when it is positive, otherwise labels the move as a book move.
            var item = new ToolStripMenuItem($"\u3000{Notation.ToChinese(before, move)}（{(games > 0 ? $"名手走过 {games} 局" : "开局库")}）");
            item.Click += (_, _) => PlayAlternative(from, move);
            menu.Items.Add(item);
        }
        var rank = new ToolStripMenuItem("\u3000AI 排出最优、次优……（列出优劣）");
        rank.Click += (_, _) => RankAlternatives(from, before, isNext);
        menu.Items.Add(rank);
    }

    private async void RankAlternatives(MoveNode from, Position before, bool isNext)
    {
        // Remembered so that ranking stops if the user moves elsewhere while it runs.
        MoveNode start = _game.Current;
        StopReplay();
        CancelSearch();
        // Waits for any previous search to finish. Its exception is ignored because only
        // completion matters here.
        if (_task != null)
        {
            try { await _task; }
            catch { }
        }
        IChessEngine engine = await _engines.EnsureAsync();
        var scored = new List<(int Move, int Score)>();
        Cursor = Cursors.WaitCursor;
        try
        {
            foreach (int move in before.LegalMoves())
            {
                Position after = before.Clone();
                after.MakeMove(move);
                // A move that leaves the opponent without a legal reply is scored as Mate without
                // a search.
                if (!after.HasLegalMove())
                {
                    scored.Add((move, EngineScore.Mate));
                    continue;
                }
                Task<SearchResult> search = engine.SearchAsync(after, new SearchLimits(0, 60, 0L, false, 0),
                                                               CancellationToken.None, null);
                // Stored in _task so a later call can wait for this search.
                _task = search;
                // The search scores the position after the move, so the result is negated to give
                // the mover's view, as the menu title states.
                scored.Add((move, -(await search).Score));
                // Returns without a menu if the current node changed or the control was disposed.
                // The finally block still resets the cursor.
                if (_game.Current != start || IsDisposed) return;
            }
        }
        catch (Exception ex)
        {
            Info("引擎出错：" + ex.Message);
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // An empty list means the position had no legal moves.
        if (scored.Count == 0)
        {
            Info("这一步没有别的走法了。");
            return;
        }
        HashSet<int> tried = from.Children.Select(c => c.Move).ToHashSet();
        var menu = new ContextMenuStrip { Font = Theme.Font(10.5f, FontStyle.Regular) };
        menu.Items.Add(new ToolStripMenuItem(AlternativesTitle(from, before.Side, isNext) + "（AI 评分，"
                                             + Piece.SideName(before.Side) + "视角）：") { Enabled = false });
        List<(int Move, int Score)> ordered = scored.OrderByDescending(s => s.Score).ToList();
        // The best score is the reference passed to AddRankedMove and IsAvoidable.
        int best = ordered[0].Score;
        List<(int Move, int Score)> top = ordered.Take(RankNames.Length).ToList();
        for (int q = 0; q < top.Count; q++)
            AddRankedMove(menu, from, before, tried, best, RankNames[q], top[q].Move, top[q].Score);
        // Takes the two lowest-scored moves from those left after the top group and keeps only
        // those IsAvoidable accepts. Example: with 12 legal moves and five rank names, the two
        // worst of the remaining seven are checked.
        List<(int Move, int Score)> worst = ordered.Skip(top.Count).Reverse().Take(2)
                                                   .Where(s => IsAvoidable(s, best)).ToList();
        if (worst.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("要避开的坏着：") { Enabled = false });
            foreach (var (move, score) in worst)
                AddRankedMove(menu, from, before, tried, best, "", move, score);
        }
        if (VariationMenuForTest != null)
        {
            VariationMenuForTest(menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? "").ToList());
            menu.Dispose();
        }
        else
        {
            ShowMenu(menu);
        }
        // Restarts engine scheduling once the ranking menu has been built.
        ScheduleEngine(false);
    }

    private void PlayAlternative(MoveNode from, int move)
    {
        StopReplay();
        CancelSearch();
        _game.GoTo(from);
        // If Play rejects the move, the cursor stays at from and nothing is redrawn.
        if (!_game.Play(move)) return;
        // The stored result is removed because the game now continues along the new move.
        _game.Headers.Remove("Result");
        AfterChange(true, true);
    }

    internal void PlayAlternativeForTest(int move) => PlayAlternative(AlternativesFrom(_game.Current), move);

    internal List<string> AlternativesForTest()
    {
        // The menu exists only to collect item texts and is disposed when the method returns.
        using var menu = new ContextMenuStrip();
        AddAlternatives(menu, AlternativesFrom(_game.Current), false);
        return menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? "").ToList();
    }

    private void ClearVariations()
    {
        if (RejectInNetGame("网络对弈中不能清空变招。")) return;
        int count = _game.CountVariations();
        if (count == 0)
        {
            Info("当前棋谱没有变招。");
            return;
        }
        if (!Confirm($"删除其余 {count} 个变招分支，只保留当前显示的这条线？", "确认", "确定")) return;
        // Removes every branch except the displayed line, matching the count shown in the
        // confirmation.
        _game.PruneToDisplayLine();
        AfterChange(false, false);
    }

    private void ExportPgn()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "导出棋谱",
            Filter = "PGN 棋谱 (*.pgn)|*.pgn|文本文件 (*.txt)|*.txt",
            FileName = SafeFileName(Pgn.DisplayName(_game) ?? "棋谱") + ".pgn",
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(dialog.FileName, Pgn.Write(_game), new UTF8Encoding(true));
    }

    private static string SafeFileName(string name)
    {
        // Replaces each character the platform forbids in file names with '_'. Example: "a/b"
        // becomes "a_b".
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
