/*
 * Builds the "position preview" sandbox, the analysis and info tabs, and the game clock for the
 * play page. Preview is active whenever _previewPos is non-null. Trial moves are played on a clone
 * of the game position and pushed onto _previewMoves so they can be undone. A separate engine
 * analyzes each new position, and _previewGen discards results from superseded searches.
 * _previewTimer drives the step-by-step demo through PreviewTick. The clock keeps per-side
 * milliseconds in _remaining, where long.MaxValue means unlimited, and measures elapsed time
 * against _clockWatch from _lastTick.
 */
using System.Text;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

/// <summary>
/// 对弈页：人机对战的全部逻辑 + 分析 + 复盘。
/// </summary>
internal sealed partial class PlayPage : UserControl
{
    // ------------------------------------------------------------ 局面推演 ----

    /// <summary>
    /// 铺出“试走”条：在棋盘上随便走，AI 实时评估，点“恢复盘面”回到原局面。
    /// </summary>
    private FlowLayoutPanel BuildPreviewBar()
    {
        // Starts hidden; TogglePreview shows it and EndPreview hides it again.
        _previewBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = Theme.S(42),
            Padding = Theme.S(6, 5, 6, 5),
            BackColor = Theme.AccentLight,
            Visible = false,
            WrapContents = false
        };

        // Each entry pairs an icon glyph and a label with the handler that the button's Click
        // runs.
        var buttons = new (string glyph, string text, Action click)[]
        {
            ("\uE7A7", "撤销试走", PreviewUndo),
            ("\uE768", "演示最佳变化", PreviewDemo),
            ("\uE72C", "恢复盘面", () => EndPreview(true))
        };
        foreach (var (glyph, text, click) in buttons)
        {
            // Labels longer than four characters get the wider size, so "演示最佳变化" (6 chars) is 138
            // wide and the two 4-char labels are 112.
            var button = new IconButton(glyph, text, ButtonKind.Outline)
            {
                Size = Theme.S(text.Length > 4 ? 138 : 112, 32),
                Margin = Theme.S(0, 0, 8, 0)
            };
            button.Click += (_, _) => click();
            _previewBar.Controls.Add(button);
            // The demo button is picked out by its label so TogglePreview can disable it in
            // network games.
            if (text == "演示最佳变化") _previewDemoButton = button;
        }

        _previewLabel = new Label { AutoSize = true, Margin = Theme.S(6, 7, 0, 0), ForeColor = Theme.AccentDark, Font = Theme.Font(10f) };
        _previewBar.Controls.Add(_previewLabel);
        return _previewBar;
    }

    /// <summary>“局面推演”按钮：点一次进推演，再点一次回到原来的局面。</summary>
    private void TogglePreview()
    {
        // A non-null _previewPos means preview is already running, so a second press restores the
        // game position.
        if (_previewPos != null)
        {
            EndPreview(true);
            return;
        }
        // Only a computer-move search blocks entry; any other running search is cancelled just
        // below.
        if (_searching && _purpose == SearchPurpose.ComputerMove)
        {
            Info("电脑正在思考，等它走完再推演。");
            return;
        }
        StopReplay();
        CancelSearch();
        // The game position is cloned so trial moves never touch the real game.
        _previewPos = _game.Position.Clone();
        _previewMoves.Clear();
        _previewBestPv = Array.Empty<int>();
        // 红方视角局面分：优先沿用盘面最新的评估，免得从零开始一点点涨。
        _previewStartRed = _previewRed = _lastShown is (var pos, var node, var info, _)
                                         && ReferenceEquals(node, _game.Current) && info.Depth >= 6
            ? (pos.Side == 0 ? info.Score : -info.Score)
            : (int?)null;
        // The starting score above is reused only if the last shown analysis belongs to the
        // current node and reached depth 6 or more. It is flipped to red's view, so black to move
        // at +50 becomes -50. _lastShown is then dropped.
        _lastShown = null;
        // Both sides may move in preview, and any hint arrow from normal play is cleared.
        _board.Interactive = true;
        _board.HintMove = 0;
        if (_previewButton != null)
        {
            _previewButton.Text = "恢复盘面";
            _previewButton.Invalidate();
        }
        _previewBar.Visible = true;
        ApplyViewMode();
        // Highlights the game's last move, or nothing when the current node is the root.
        RefreshPreviewBoard(_game.Current.Parent != null ? _game.Current.Move : 0);
        _status.Text = IsNetGame
            ? "局面推演（网络对弈中不用 AI）：在棋盘上随意试走，两方都能走，不写进棋谱；点“恢复盘面”回到对局。"
            : "局面推演：在棋盘上随意试走（两方都能走，不写进棋谱），AI 会算出每一步之后的形势和最佳变化。";
        // In network games no AI runs, so there is no best line to demo.
        if (_previewDemoButton != null) _previewDemoButton.Enabled = !IsNetGame;
        AnalyzePreview();
    }

    /// <summary>推演里走一步。两方都能走，所以直接做，不判断该谁走。</summary>
    private void PreviewTry(int move, bool analyze = true)
    {
        // Ignores clicks outside preview and moves that are illegal in the preview position.
        if (_previewPos == null || !_previewPos.IsLegal(move)) return;
        // Records, in notation, the AI's recommended first move for the position before this
        // trial. The recommendation is kept only if it is still legal; otherwise bestNow is an
        // empty string. ShowPreviewInfo later compares the trial move against it.
        var bestNow = _previewBestPv.Length > 0 && _previewPos.IsLegal(_previewBestPv[0])
            ? Notation.ToChinese(_previewPos, _previewBestPv[0])
            : "";
        // The entry is pushed before MakeMove so it holds a snapshot of the position before the
        // move and the red score known for it; PreviewUndo restores both.
        _previewMoves.Add((_previewPos.Clone(), move, Notation.ToChinese(_previewPos, move), _previewRed, bestNow));
        _previewPos.MakeMove(move);
        _previewRed = null;          // 对这个新局面的评估还没出来
        _previewBestPv = Array.Empty<int>();
        RefreshPreviewBoard(move);
        // The demo passes analyze: false so each tick doesn't restart a search.
        if (analyze) AnalyzePreview();
    }

    /// <summary>撤销推演里的一步。撤到底还能再点，回到推演刚进来时的局面。</summary>
    private void PreviewUndo()
    {
        if (_previewPos == null) return;
        StopPreviewDemo();
        if (_previewMoves.Count == 0)
        {
            _status.Text = "局面推演：已经回到推演起点。";
            return;
        }
        // Pops the newest entry, restoring the position and the red score that applied before that
        // trial move.
        var (prev, _, _, evalBefore, _) = _previewMoves[^1];
        _previewMoves.RemoveAt(_previewMoves.Count - 1);
        _previewPos = prev.Clone();
        _previewRed = evalBefore;
        _previewBestPv = Array.Empty<int>();
        // The highlight falls back to the previous trial move, or to the game's own last move once
        // all trials are undone.
        RefreshPreviewBoard(_previewMoves.Count > 0 ? _previewMoves[^1].Move : (_game.Current.Parent != null ? _game.Current.Move : 0));
        AnalyzePreview();
    }

    /// <summary>把“AI 给出的最佳变化”从当前推演局面逐手演示出来。再点一次（或恢复盘面）就停。</summary>
    private void PreviewDemo()
    {
        if (_previewPos == null || IsNetGame) return;
        // Pressing while the demo runs stops it and restarts analysis of wherever the demo
        // reached.
        if (_previewTimer.Enabled) { StopPreviewDemo(); AnalyzePreview(); return; }
        if (_previewBestPv.Length == 0)
        {
            _status.Text = "局面推演：AI 还在计算最佳变化，稍等一下再点。";
            return;
        }
        // The demo plays at most 10 moves of the current best line, copied so later
        // analysis can't change it mid-demo.
        _previewDemo = _previewBestPv.Take(10).ToArray();
        _previewDemoStep = 0;
        // Bumping the generation makes any result callback still queued from the running search
        // fail its gen check.
        _previewGen++;              // 演示棋时不分析，先把正在算的结果作废
        _previewCts?.Cancel();
        // The board is locked so clicks can't change the position between demo ticks.
        _board.Interactive = false;
        _status.Text = $"演示最佳变化：共 {_previewDemo.Length} 步……（再点“演示最佳变化”停下）";
        _previewTimer.Start();
    }

    private void StopPreviewDemo()
    {
        // Interactivity is restored only if a demo was actually running.
        if (!_previewTimer.Enabled) return;
        _previewTimer.Stop();
        _board.Interactive = true;
    }

    private void PreviewTick()
    {
        // Preview ended while the timer was still pending, so the timer just stops.
        if (_previewPos == null) { _previewTimer.Stop(); return; }
        // The demo ends after the last stored move, or as soon as the next stored move is not
        // legal in the current preview position.
        if (_previewDemoStep >= _previewDemo.Length
            || !_previewPos.IsLegal(_previewDemo[_previewDemoStep]))
        {
            StopPreviewDemo();
            AnalyzePreview();
            return;
        }
        // The post-increment makes the status count 1-based: after the first tick it reads 1/N.
        PreviewTry(_previewDemo[_previewDemoStep++], analyze: false);
        _status.Text = $"演示最佳变化 {_previewDemoStep}/{_previewDemo.Length}：{_previewMoves[^1].San}";
    }

    /// <summary>把推演局面铺到棋盘上，并在推演条上列出最近的试走。</summary>
    private void RefreshPreviewBoard(int lastMove)
    {
        if (_previewPos == null) return;
        // The board gets its own clone, so board-side changes can't alter _previewPos.
        _board.Position = _previewPos.Clone();
        _board.LastMove = lastMove;
        _board.HintMove = 0;
        // Only the last 8 trial moves are listed; PreviewMovesText lists all of them.
        _previewLabel.Text = _previewMoves.Count > 0
            ? $"试走 {_previewMoves.Count} 步：{string.Join(" ", _previewMoves.TakeLast(8).Select(m => m.San))}"
            : "推演起点";
    }

    /// <summary>
    /// 给推演局面算形势 + 最佳走法。换一步新棋就重算：上一条推演先停掉，
    /// 算出来的结果按序号丢弃（防新棋之后才开的旧搜索迟回）。
    /// </summary>
    private async void AnalyzePreview()
    {
        if (_previewPos == null) return;
        // Every call bumps the generation. Only the newest call's results pass the later gen ==
        // _previewGen checks.
        var gen = ++_previewGen;
        _previewCts?.Cancel();
        // Cancels and then waits for the previous search so the single preview engine never runs
        // two searches at once; its exceptions are swallowed.
        try { await _previewTask; } catch { }   // 等上一条推演收工后再复用推演引擎
        // During the await a newer call or EndPreview may have bumped the generation or cleared
        // the position.
        if (gen != _previewGen || _previewPos == null) return;
        var root = _previewPos.Clone();
        // With no legal move the side to move has lost. If red is to move, RedScore is set to
        // -Mate; if black is to move, it is set to +Mate.
        if (!root.HasLegalMove())                      // 这个局面走完就死了，没必要搜索
        {
            var label = Piece.SideName(root.Side);
            _ai.DepthText = "推演";
            _ai.RedScore = root.Side == 0 ? -EngineScore.Mate : EngineScore.Mate;
            _ai.EvalText = label + "无棋可走";
            _ai.ScoreText = "";
            _ai.EvalColor = Theme.Text;
            _ai.Suggestion = $"局面推演：{PreviewMovesText()}\n" +
                             $"{label}已无棋可走（被将死或困毙），这条变化{(root.Side == 0 ? "黑" : "红")}方胜。";
            _ai.Invalidate();
            _status.Text = $"局面推演：{label}无棋可走。点“撤销试走”退回，或“恢复盘面”回到原局面。";
            return;
        }
        // Network games skip the search and only report the trial moves.
        if (IsNetGame)
        {
            _previewBestPv = Array.Empty<int>();
            _board.HintMove = 0;
            _status.Text = $"局面推演（网络对弈中不用 AI）：{PreviewMovesText()}。";
            return;
        }

        // Each search gets a fresh token so cancelling it leaves later searches unaffected.
        var cts = _previewCts = new CancellationTokenSource();
        // 推演用单独的引擎，不占人机对弈的引擎。
        _previewEngine ??= new SearchEngine(64);
        _previewEngine.Threads = Math.Max(1, _settings.EngineThreads);
        var engine = _previewEngine;
        _ai.DepthText = "推演 · 计算中";
        _ai.Invalidate();
        // The progress callback runs on the worker thread and hands each update to the UI thread
        // through BeginInvoke. The gen check runs when the delegate executes, so updates from a
        // superseded search are dropped there.
        _previewTask = Task.Run(() => engine.Search(root, 64, 2000, cts.Token, info =>
        {
            // Updates without a principal variation have nothing to show.
            if (info.Pv.Length == 0) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (gen == _previewGen) ShowPreviewInfo(root, info, false);
                }));
            }
            catch (InvalidOperationException) { /* 页面已销毁 */ }
        }));
        try
        {
            // The final result is shown with done = true, which drops the "…" from the depth text;
            // a cancelled search ends quietly.
            var result = await _previewTask;
            if (gen == _previewGen && result.Pv.Length > 0)
                ShowPreviewInfo(root, new SearchInfo(result.Depth, result.Score, result.Nodes, 0, result.Pv), true);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Lists every trial move, unlike the last-8 label on the preview bar.
    /// </summary>
    private string PreviewMovesText() =>
        _previewMoves.Count > 0
            ? "试走 " + string.Join(" ", _previewMoves.Select(m => m.San))
            : "推演起点（还没试走）";

    private void ShowPreviewInfo(Position root, SearchInfo info, bool done)
    {
        if (_previewPos == null) return;
        // Engine scores are from the side to move, so with black to move a score of +120 becomes
        // red -120.
        var redScore = root.Side == 0 ? info.Score : -info.Score;
        _previewRed = redScore;
        _previewBestPv = info.Pv;
        // While still at the starting point, each new result becomes the baseline that later
        // changes are measured from.
        if (_previewMoves.Count == 0) _previewStartRed = redScore;

        _ai.DepthText = $"推演 · 深度 {info.Depth}{(done ? "" : "…")}";
        _ai.RedScore = redScore;
        (_ai.EvalText, _ai.ScoreText, _ai.EvalColor) = DescribeScore(redScore);

        // 这一步是不是走差了：把它走完之后的形势和 AI 当初推荐的走法比一下，差得远就是败着/失误。
        var pv = PvToChinese(root, info.Pv, 10);
        var sb = new StringBuilder();
        sb.Append("局面推演：").Append(PreviewMovesText()).Append('\n');
        // The change is shown only when neither score is a mate score. For example, a baseline of
        // 30 and a current score of -90 print as +0.3 with a change of -1.2.
        if (_previewMoves.Count > 0 && _previewStartRed is int before && Math.Abs(redScore) < EngineScore.MateThreshold && Math.Abs(before) < EngineScore.MateThreshold)
            sb.Append($"形势：{_ai.EvalText}（推演起点 {before / 100.0:+0.0;-0.0;0.0}，变化 {(redScore - before) / 100.0:+0.0;-0.0;0.0}，红方视角）\n");
        else
            sb.Append($"形势：{_ai.EvalText}（红方视角，正数红优）\n");
        // Judges the latest trial move only when the score before it was known and not a mate
        // score.
        if (_previewMoves.Count > 0 && _previewMoves[^1].EvalBefore is int evalBefore && Math.Abs(evalBefore) < EngineScore.MateThreshold)
        {
            var (pos, _, san, _, bestNow) = _previewMoves[^1];
            // stm turns red-view scores into the mover's view, and the clamp to ±1500 limits how
            // large a loss can read. Red moving from 50 to -250 loses 300, which is tagged 失误
            // (over 200). Black moving from -100 to 400 loses 500, which is tagged 败着 (over 400).
            var stm = pos.Side == 0 ? 1 : -1;
            var loss = stm * (evalBefore - Math.Clamp(redScore, -1500, 1500));
            // A loss is reported only when a recommendation existed and the trial move differs
            // from it; in all other cases the "no worse" line is printed.
            if (bestNow != "" && bestNow != san && loss > 80)
                sb.Append($"试走 {san}：比 AI 推荐 {bestNow} 少得约 {loss / 100.0:0.0} 兵{(loss > 400 ? "（败着）" : loss > 200 ? "（失误）" : "")}。\n");
            else
                sb.Append($"试走 {san}：不错，形势没有变差。\n");
        }
        if (pv.Count > 0)
        {
            sb.Append($"{Piece.SideName(root.Side)}最佳：{pv[0]}\n");
            if (pv.Count > 1) sb.Append($"最佳变化：{string.Join(" ", pv)}");
        }
        _ai.Suggestion = sb.ToString();
        _ai.Invalidate();

        // During a demo the arrow and status stay as PreviewTick sets them.
        if (!_previewTimer.Enabled)
        {
            _board.HintMove = info.Pv[0];
            _status.Text = $"局面推演：{_ai.EvalText}，{Piece.SideName(root.Side)}最佳 {(pv.Count > 0 ? pv[0] : "")}（箭头）。继续试走，或点“演示最佳变化”。";
        }
    }

    /// <summary>退出推演。resume=true 时按原局面重新开始等 AI 走子。</summary>
    private void EndPreview(bool resume)
    {
        // Calling this outside preview does nothing.
        if (_previewPos == null) return;
        _previewTimer.Stop();
        _previewGen++;                               // 结果丢弃：算出来就是“没发生过”
        _previewCts?.Cancel();
        _previewPos = null;
        _previewMoves.Clear();
        _previewBestPv = Array.Empty<int>();
        _previewBar.Visible = false;
        ApplyViewMode();
        _board.Interactive = true;
        // The board goes back to the live game position and its last move.
        _board.Position = _game.Position;
        _board.LastMove = _game.Current.Parent != null ? _game.Current.Move : 0;
        _board.HintMove = 0;
        if (_previewButton != null)
        {
            _previewButton.Text = "局面推演";
            _previewButton.Invalidate();
        }
        ResetAiPanel();
        // ShowBlunders passes false because its dialog restarts the engine on close.
        if (!resume) return;
        UpdateStatus();
        // Resuming hands control back to the engine on the original position.
        ScheduleEngine(false);
    }
    // ------------------------------------------------------------ 分析 ------

    /// <summary>漏招分析：用 AI 复盘当前分支的着法。</summary>
    private void ShowBlunders(int? side = null)
    {
        if (ReviewBlockedByNet)
        {
            Info("网络对弈对局中不能做漏招分析，对局结束后可以。");
            return;
        }
        var node = _game.Current;
        while (node.Children.Count > 0) node = node.Children[0];     // 从当前一步沿主分支走到最后（含退回后还留在棋谱里的着法）
        var path = PathTo(node).ToList();
        if (path.Count == 0)
        {
            Info("还没有着法，没有可分析的。");
            return;
        }
        // Preview is closed without resuming, and any search is cancelled before the dialog
        // starts.
        if (_previewPos != null) EndPreview(false);
        CancelSearch();
        // 默认只分析人走的那一方；双方都是人或都是电脑时两方都分析。
        side ??= _computerRed == _computerBlack ? null : (_computerRed ? 1 : 0);
        // With side 0 for red and 1 for black, a computer playing only red gives side 1 (the
        // human's black). Equal computer flags give null, which analyzes both sides.
        var dlg = new BlunderDialog(_game.StartFen, path, _settings.EngineThreads, side);
        dlg.JumpRequested += JumpBeforeMove;
        dlg.FormClosed += (_, _) => ScheduleEngine(false);    // 分析的是副本，不改当前局；关掉后接着走
        dlg.Show(FindForm());
    }

    private void CopyFen()
    {
        // TrySet returning false means the clipboard was busy; the user is told to try again.
        _status.Text = ClipboardText.TrySet(_game.Position.ToFen()) ? "已复制当前局面的 FEN 到剪贴板" : "剪贴板被其他程序占用，复制失败，请稍后再试";
    }

    private void BuildAnalysisTab()
    {
        _engineLabel.Dock = DockStyle.Top;
        _engineLabel.Height = Theme.S(30);
        _engineLabel.ForeColor = Theme.TextMuted;
        _engineLabel.Font = Theme.Font(10f);
        _engineLabel.Text = "引擎：" + _engines.Current.Name;

        _analysisList.Dock = DockStyle.Fill;
        _analysisList.View = View.Details;
        _analysisList.FullRowSelect = true;
        _analysisList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _analysisList.BorderStyle = BorderStyle.None;
        _analysisList.Font = Theme.Font(10f);
        _analysisList.Columns.Add("深度", Theme.S(56));
        _analysisList.Columns.Add("评分", Theme.S(80));
        _analysisList.Columns.Add("节点", Theme.S(64));
        _analysisList.Columns.Add("用时", Theme.S(56));
        _analysisList.Columns.Add("主要变化", Theme.S(600));

        // The Fill list is added before the Top label, the usual WinForms order that lets the
        // label claim its strip while the list fills the rest.
        _analysisTab.Controls.Add(_analysisList);
        _analysisTab.Controls.Add(_engineLabel);
    }

    private void BuildInfoTab()
    {
        _infoText.Dock = DockStyle.Top;
        _infoText.Height = Theme.S(230);
        _infoText.Font = Theme.Font(10.5f);
        _infoText.ForeColor = Theme.Text;
        var fenLabel = new Label { Dock = DockStyle.Top, Height = Theme.S(28), Text = "FEN（局面代码）", ForeColor = Theme.TextMuted, Font = Theme.Font(10f) };
        _fenBox.Dock = DockStyle.Top;
        _fenBox.Font = Theme.Font(10f);
        _fenBox.ReadOnly = true;
        _fenBox.BackColor = Theme.Subtle;
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.S(56), BackColor = Theme.Card, Padding = Theme.S(0, 6, 0, 0), WrapContents = false };
        var copyButton = new IconButton("\uE8C8", "复制 FEN", ButtonKind.Flat).FitWidth(110);
        copyButton.Click += (_, _) => CopyFen();
        var loadButton = new IconButton("\uE8E5", "从 FEN 开局", ButtonKind.Flat).FitWidth(110);
        loadButton.Margin = new Padding(Theme.S(6), 0, 0, 0);
        loadButton.Click += (_, _) => LoadFenFromUser();
        row.Controls.Add(copyButton);
        row.Controls.Add(loadButton);
        // All four controls are docked Top, so the order they are added in decides their vertical
        // stacking.
        _infoTab.Controls.Add(row);
        _infoTab.Controls.Add(_fenBox);
        _infoTab.Controls.Add(fenLabel);
        _infoTab.Controls.Add(_infoText);
    }

    private void LoadFenFromUser()
    {
        if (RejectInNetGame("网络对弈中不能换局面。")) return;
        // The prompt is prefilled with the trimmed clipboard text, or left empty when there is
        // none.
        var text = TextPromptDialog.Ask(FindForm(), "从 FEN 开局", "粘贴 FEN 局面代码：", ClipboardText.TryGet()?.Trim() ?? "");
        // A null result means the user cancelled.
        if (text == null) return;
        try
        {
            // A malformed FEN throws FormatException from the constructor, which is caught below.
            // A parsed FEN must also pass the setup rules for its board and side to move before a
            // new game starts.
            var p = new Position(text);
            var problems = SetupRules.Validate(p.CopyBoard(), p.Side);
            if (problems.Count > 0)
            {
                Info("局面不合规：\n" + string.Join("\n", problems));
                return;
            }
            NewGame(text);
        }
        catch (FormatException ex)
        {
            Info("FEN 格式不对：" + ex.Message);
        }
    }

    private void UpdateInfo()
    {
        var pos = _game.Position;
        var sb = new StringBuilder();
        sb.AppendLine($"轮到：{Piece.SideName(pos.Side)}走棋{(pos.InCheck ? "（被将军）" : "")}");
        sb.AppendLine($"回合：第 {pos.Fullmove} 回合，本局已走 {_game.Current.Ply} 步");
        sb.AppendLine($"未吃子：{pos.HalfmoveClock} 步（满 120 步判和）");
        sb.AppendLine();
        sb.AppendLine($"红方：{PieceCounts(pos, 0)}");
        sb.AppendLine($"黑方：{PieceCounts(pos, 1)}");
        // Positive piece codes count for red and negative ones for black, each by its type's base
        // value.
        int red = 0, black = 0;
        for (int sq = 0; sq < Sq.Count; sq++)
        {
            sbyte pc = pos[sq];
            if (pc > 0) red += Evaluation.BaseValue[Piece.TypeOf(pc)];
            else if (pc < 0) black += Evaluation.BaseValue[Piece.TypeOf(pc)];
        }

        sb.AppendLine($"子力分：红 {red}  黑 {black}");
        if (_gameOver != null) sb.AppendLine().AppendLine($"结果：{_gameOver}");
        _infoText.Text = sb.ToString();
        _fenBox.Text = pos.ToFen();
    }

    // ------------------------------------------------------------ 计时 --------

    /// <summary>UI 测试用：新局时直接开表。</summary>
    internal static bool AutoStartForTest { get; set; }

    /// <summary>
    /// 这一局是不是还没开表：能开表、没输赢、也不是以看为主。
    /// </summary>
    private bool AwaitingStart => !_clockStarted && !_viewMode && _gameOver == null && !InLobby && _net?.Watching != true;

    /// <summary>开始键亮不亮：联机时要连着、没结束、自己还没准备好。</summary>
    public bool CanStartGame => AwaitingStart && (_net == null || (_netConnected && !_netFinished && !_netLocalReady));

    /// <summary>主窗据此开关开始键。</summary>
    public event Action StartStateChanged;

    private void NotifyStartState()
    {
        // The event fires only when CanStartGame actually flips, using _lastCanStart as the
        // previous value.
        if (CanStartGame == _lastCanStart) return;
        _lastCanStart = CanStartGame;
        StartStateChanged?.Invoke();
    }

    /// <summary>工具栏的“开始对局”键。人机要自己开表，不开就一直不动。</summary>
    public void StartGame()
    {
        // Network games start through the ready handshake instead of opening the clock here.
        if (_net != null)
        {
            NetStartReady();
            return;
        }

        if (InLobby)
        {
            Info("还在等对手进来、商定开局，商定好后再点“开始对局”。");
            return;
        }

        if (_viewMode)
        {
            Info("现在是查看模式（古谱、飞刀、名局……），不用开始。要对弈请点“新局”，或在左侧选“人机对战”。");
            return;
        }
        if (_gameOver != null)
        {
            Info("这一局已经结束，点“新局”再开一局。");
            return;
        }
        // A second press after the clock is running does nothing.
        if (_clockStarted) return;
        BeginClock();
        ScheduleEngine(true);
    }

    /// <summary>开表：从现在起算时间。</summary>
    private void BeginClock()
    {
        _clockStarted = true;
        _clockPaused = false;
        // Re-anchoring _lastTick means time spent before the start is never charged to either
        // side.
        _lastTick = _clockWatch.ElapsedMilliseconds;
        _moveElapsed = _byoElapsed = 0;
        _lastWarnSecond = -1;
        UpdatePauseButton();
        UpdateStatus();
        UpdateClockBar();
    }

    /// <summary>UI 测试用：对局开表了没有。</summary>
    internal bool GameStartedForTest => _clockStarted;

    /// <summary>
    /// 读取计时设置；规则变了就按新规则重置时钟。
    /// </summary>
    private void ApplyTimerSettings()
    {
        // Clock bar visibility is refreshed on every call, even when the timing rules are
        // unchanged.
        var sig = CurrentTimerSignature;
        _clockBar.Visible = !_viewMode;
        if (sig == _timerSignature) return;

        _timerSignature = sig;
        // ResetClock sets _clockStarted to AutoStartForTest, so the earlier value is saved and put
        // back afterwards.
        var wasStarted = _clockStarted;      // 已经开的表仍然照开，没开的等点“开始”
        ResetClock();
        _clockStarted = wasStarted;
        UpdateClockBar();
    }

    /// <summary>按当前计时设置重置双方时钟。</summary>
    private void ResetClock()
    {
        // A setting of 10 minutes gives 600000 ms per side. With the timer off or 0 minutes, the
        // value is long.MaxValue, meaning unlimited.
        var min = TimerOn && GameMinutes > 0 ? GameMinutes * 60_000L : long.MaxValue;
        _remaining[0] = _remaining[1] = min;
        _used[0] = _used[1] = 0;
        _moveElapsed = _byoElapsed = 0;
        // A reset leaves the clock stopped unless the test flag is set.
        _clockStarted = AutoStartForTest;
        _clockPaused = false;
        UpdatePauseButton();
        _forcedEndNode = null;
        _forcedEndText = null;
        _lastWarnSecond = -1;
        _lastTick = _clockWatch.ElapsedMilliseconds;
        UpdateClockBar();
    }

    /// <summary>时钟此刻是否在走。</summary>
    private bool ClockRunning =>
        _clockStarted && !_clockPaused && !_pickingReply &&
        (_net != null
            ? (_netConnected && !_netFinished)               // 联机：双方都在线、对局没结束
            : _gameOver == null && !_replayTimer.Enabled && _game.Current.Children.Count == 0);

    /// <summary>
    /// Pause is reported only for local games that are still in progress.
    /// </summary>
    private bool Paused => _clockPaused && _net == null && _gameOver == null;

    /// <summary>给走子一方计时时，时钟是否在走。</summary>
    private bool ClockRunningFor(int mover)
    {
        // Unlike ClockRunning, this ignores _gameOver, _pickingReply and whether the current node
        // already has children.
        if (!(_clockStarted && !_clockPaused))
            return false;
        return _net != null
            ? (_netConnected && !_netFinished)
            : !_replayTimer.Enabled;
    }

    /// <summary>
    /// Byoyomi applies only once a limited main time has run down to 0 or below.
    /// </summary>
    private bool InByoyomi(int side) =>
        ByoyomiSeconds > 0 && _remaining[side] != long.MaxValue && _remaining[side] <= 0;

    /// <summary>
    /// With byoyomi 30 s, a side with 5000 ms left has 35000 ms for this move. Inside byoyomi with
    /// 12000 ms used, it has 18000 ms. A per-move limit of 20 s with 4000 ms used caps either
    /// result at 16000 ms.
    /// </summary>
    private long TimeLeftForMove(int side)
    {
        var left = _remaining[side];
        if (ByoyomiSeconds > 0 && left != long.MaxValue)
            left = InByoyomi(side) ? ByoyomiSeconds * 1000L - _byoElapsed : left + ByoyomiSeconds * 1000L;
        if (MoveSeconds > 0)
            left = Math.Min(left, MoveSeconds * 1000L - _moveElapsed);
        return left;
    }

    /// <summary>
    /// fromButton decides whether a refusal is explained to the user; other callers are refused
    /// silently.
    /// </summary>
    private void TogglePause(bool fromButton)
    {
        if (_net != null)
        {
            if (fromButton) Info("网络对弈不能暂停。");
            return;
        }
        if (_gameOver != null)
        {
            if (fromButton) Info("对局已经结束。");
            return;
        }
        if (!_clockStarted)
        {
            if (fromButton && AwaitingStart) Info("对局还没开始，点工具栏的“开始对局”。");
            return;
        }
        _clockPaused = !_clockPaused;
        _lastTick = _clockWatch.ElapsedMilliseconds;      // 暂停/继续那一刻重新起算
        if (_clockPaused)
        {
            // When pausing, a running computer-move or play-for-side search is passed to
            // ScheduleEngine(false); searches for other purposes keep running.
            StopReplay();               // 暂停时复盘也停下
            if (_searching)
            {
                switch (_purpose)
                {
                    case SearchPurpose.ComputerMove:
                    case SearchPurpose.PlayForSide:
                        ScheduleEngine(false);
                        break;
                }
            }
        }
        else if (_game.Current.Children.Count == 0)
        {
            // When resuming, the engine is scheduled only if the current node is the end of the
            // line.
            ScheduleEngine(true);
        }
        UpdatePauseButton();
        UpdateStatus();
        UpdateClockBar();
    }

    private void UpdatePauseButton()
    {
        var paused = Paused;
        var text = paused ? "继续对局" : "暂停对局";
        // 文字没变就不重画。
        if (_pauseButton.Text == text) return;
        // The glyph and text are switched together so the button always shows the action it will
        // perform.
        _pauseButton.Glyph = paused ? "\uE768" : "\uE769";
        _pauseButton.Text = text;
        _pauseButton.Invalidate();
    }

}
