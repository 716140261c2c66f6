/*
 * Members of the play page that the main window calls to start and configure games, plus helpers
 * that the page's other parts share. Every way of starting a game (NewGame, StartAiGame,
 * StartPractice, LoadGame) first decides which sides the computer plays, how the board is flipped
 * and which opening scripts apply, then goes through BeginGame. BeginGame stops replay and search,
 * swaps in the new Game, drops per-game evaluation state and refreshes. Opening scripts live in
 * _scripts, indexed by side (0 red, 1 black, as IsComputerSide reads them), and AiOpeningMove
 * reads from them while a computer side is to move. Review work runs off the UI thread and posts
 * each result back through OnUiThread.
 */
using Chess.Core;
using Chess.Data;
using Chess.Engine;

namespace Chess.UI;

/// <summary>对弈页：开局、人机设置、看谱与提示开关，以及各分部共用的小工具。</summary>
internal sealed partial class PlayPage
{
    // ------------------------------------------------------------ 主窗口调用 ----

    public bool HintOn => _hintOn;
    public bool ViewMode => _viewMode;

    /// <summary>人机局还没走一步：换开局时可以直接重开。</summary>
    public bool AiGameNotStarted => !_game.HasMoves;

    /// <summary>点了 AI 区的“先手开局”。</summary>
    public event Action? AiOpeningPickRequested;

    /// <summary>
    /// Hooks that the host supplies. When RedOpeningProvider is null, no red script is fetched, and
    /// when ReplyPicker is null, NeedsReplyPick is always false.
    /// </summary>
    public Func<(string Label, Game Game)?>? RedOpeningProvider { get; set; }
    public Func<Game, (string Label, Game Game)?>? ReplyPicker { get; set; }
    public Func<List<SavedPosition>>? SavedPositionsProvider { get; set; }
    public Func<string?>? SetupFenProvider { get; set; }

    /// <summary>人人对弈的新局（或从 FEN 开局）；电脑执哪方不变。</summary>
    public void NewGame(string? startFen)
    {
        ResetScripts();
        // The board is flipped only when the computer plays red and not black.
        _board.Flipped = _computerRed && !_computerBlack;
        BeginGame(new Game(startFen), null, false);
    }

    /// <summary>摆谱页“开始对局”：FEN 里已带着行棋方（mode）。</summary>
    public void StartFromPosition(string fen, int mode) => NewGame(fen);

    /// <summary>人机对战新局：humanSide 是人执的一方；opening 给了就由电脑照谱走。</summary>
    public void StartAiGame(int humanSide, string? startFen, (string Label, Game Game)? opening)
    {
        ApplyPendingLevelUp();
        // humanSide 1 makes the computer red and 0 makes it black. Any other value leaves both
        // flags false.
        _computerRed = humanSide == 1;
        _computerBlack = humanSide == 0;
        ResetScripts();
        // humanSide ^ 1 is the computer's side (0↔1). The script is stored only when the openings
        // setting is on.
        if (_settings.AiUseOpenings && opening is { } line) _scripts[humanSide ^ 1] = (line.Label, line.Game);
        // Remembers black's script for this game, so ResetReplyPickAfterUndo can put it back after
        // an undo past the reply pick.
        _gameBlackScript = _scripts[1];
        _board.Flipped = humanSide == 1;
        BeginGame(new Game(startFen), null, false);
    }

    /// <summary>残局、杀法的“试下”：人走轮到的一方，电脑走另一方。</summary>
    public void StartPractice(string fen, string title, string library)
    {
        var game = new Game(fen);
        game.Headers["Event"] = title;
        game.Headers["Library"] = library;
        // The human takes whichever side the FEN says is to move, and the computer takes the
        // other.
        int human = game.Position.Side;
        _computerRed = human == 1;
        _computerBlack = human == 0;
        ResetScripts();
        _board.Flipped = human == 1;
        BeginGame(game, null, false);
    }

    /// <summary>载入一盘棋回看；viewMode 为 true 时是看谱（古谱、残局、名局……）。</summary>
    public void LoadGame(Game game, bool toEnd = false, BoardStyle? style = null, bool viewMode = false)
    {
        // Moves the game's cursor to the last move or to the start before it is shown.
        if (toEnd) game.ToEnd(); else game.ToStart();
        // A loaded game has no computer side and no scripts, and is shown unflipped.
        _computerRed = _computerBlack = false;
        ResetScripts();
        _board.Flipped = false;
        BeginGame(game, style, viewMode);
    }

    private void BeginGame(Game game, BoardStyle? style, bool viewMode)
    {
        // Replay, search and any preview are stopped before _game is replaced, so none of them
        // keeps running against the old game.
        StopReplay();
        CancelSearch();
        if (_previewPos != null) EndPreview(false);
        _game = game;
        _styleOverride = style;
        _viewMode = viewMode;
        // Evaluations, the curve and opening hints belong to the previous game.
        _evals.Clear();
        _curve.Clear();
        _openingHints.Clear();
        ResetClock();
        ApplyViewMode();
        ApplyBoardStyle();
        ModesChanged?.Invoke(this, EventArgs.Empty);
        AfterChange(true, false);
    }

    private void ResetScripts()
    {
        // Clearing _replyAskedGame lets NeedsReplyPick ask again for the next game.
        _scripts[0] = _scripts[1] = _gameBlackScript = null;
        _replyAskedGame = null;
    }

    public void SetAnalysis(bool on)
    {
        _analysisOn = on;
        ModesChanged?.Invoke(this, EventArgs.Empty);
        ScheduleEngine(AtTip);
        UpdateStatus();
    }

    public void SetHint(bool on)
    {
        _hintOn = on;
        // Turning hints off also clears the arrow already on the board.
        if (!on) _board.HintMove = 0;
        ModesChanged?.Invoke(this, EventArgs.Empty);
        ScheduleEngine(AtTip);
        UpdateStatus();
    }

    /// <summary>顶栏的电脑红方 / 电脑黑方开关。</summary>
    public void SetComputerSides(bool red, bool black)
    {
        // Does nothing when neither flag changes, so there is no redundant refresh or engine
        // reschedule.
        if (red == _computerRed && black == _computerBlack) return;
        _computerRed = red;
        _computerBlack = black;
        // Red's script is dropped when red is turned off. When red is turned on with no script,
        // one is fetched from RedOpeningProvider if the openings setting allows. Black's script is
        // only ever dropped here; a new one comes from PickReply.
        if (!red) _scripts[0] = null;
        else if (_scripts[0] == null && _settings.AiUseOpenings && RedOpeningProvider?.Invoke() is { } line) _scripts[0] = line;
        if (!black) _scripts[1] = null;
        ModesChanged?.Invoke(this, EventArgs.Empty);
        AfterChange(AtTip, false);
    }

    /// <summary>AI 区显示设置里选的先手开局（null = 没选）。</summary>
    public void ShowAiOpening(string? description)
    {
        _openingButton.Text = "先手开局：" + (description ?? "不指定");
        _tips.SetToolTip(_openingButton, (description ?? "没有选先手开局") + "。点这里选电脑执红时照哪套开局走。");
    }

    /// <summary>棋局调整前：网络对弈要先过 NetBeginAdjust；本地对局停下计算并暂停计时。</summary>
    public bool BeginAdjust()
    {
        if (IsNetGame) return NetBeginAdjust();
        StopReplay();
        if (_previewPos != null) EndPreview(false);
        CancelSearch();
        // The clock is paused only if it was running, not already paused, and the game is not
        // over. The flag records that this call paused it, so ResumeAfterAdjust never undoes a
        // pause the user made.
        _adjustPausedClock = _clockStarted && !_clockPaused && _gameOver == null;
        if (_adjustPausedClock) _clockPaused = true;
        UpdatePauseButton();
        UpdateStatus();
        UpdateClockBar();
        return true;
    }

    /// <summary>调整好了：网络对弈发给对方；本地对局从新局面接着下，计时接着走。</summary>
    public void ContinueFromAdjust(string fen, int mode)
    {
        if (IsNetGame)
        {
            NetRequestAdjust(fen);
            return;
        }
        // Headers are copied before the game is replaced. Result, FEN and SetUp are not carried
        // over, because they describe the old game and the old start.
        var headers = new Dictionary<string, string>(_game.Headers);
        _game = new Game(fen);
        foreach (var (key, value) in headers)
            if (key is not ("Result" or "FEN" or "SetUp")) _game.Headers[key] = value;
        _forcedEndNode = null;
        _forcedEndText = null;
        // Both elapsed counters restart at zero for the adjusted position.
        _moveElapsed = _byoElapsed = 0;
        ResumeAfterAdjust();
        AfterChange(true, false);
    }

    public void CancelAdjust()
    {
        ResumeAfterAdjust();
        ScheduleEngine(AtTip);
        UpdateStatus();
        UpdateClockBar();
    }

    private void ResumeAfterAdjust()
    {
        if (!_adjustPausedClock) return;
        _adjustPausedClock = false;
        _clockPaused = false;
        // _lastTick moves to the current stopwatch reading, so the time spent adjusting lies
        // before it.
        _lastTick = _clockWatch.ElapsedMilliseconds;
        UpdatePauseButton();
    }

    /// <summary>设置里的引擎改了：换引擎，正在替电脑想棋的就重想。</summary>
    public void EngineSettingsChanged()
    {
        // Captured before CancelSearch, because afterwards the search is no longer running.
        // Passing it to ScheduleEngine starts a computer move again with the new engine. The `is …
        // or …` pattern tests _purpose against both values.
        bool moving = _searching && _purpose is SearchPurpose.ComputerMove or SearchPurpose.PlayForSide;
        CancelSearch();
        _engines.Reset();
        _shownEngineError = null;
        _engineLabel.Text = "引擎：" + _engines.Current.Name;
        ScheduleEngine(moving);
        UpdateStatus();
    }

    /// <summary>关窗前让所有计算停下。</summary>
    public void StopEngine()
    {
        CancelSearch();
        CancelReview();
        _previewCts?.Cancel();
        // The pool is disposed under its own lock, the same lock WarmReviewEngines takes.
        lock (_reviewPool) DisposeReviewPool();
    }

    // ------------------------------------------------------------ 人机与开局 ----

    private bool AtTip => _game.Current.Children.Count == 0;

    private bool IsComputerSide(int side) => side == 0 ? _computerRed : _computerBlack;

    private bool IsComputerTurn => IsComputerSide(_game.Position.Side);

    /// <summary>电脑执黑、勾了“后手开局选择”、这盘还没问过：先让人给电脑挑应对。</summary>
    private bool NeedsReplyPick => _settings.AiPickReply && ReplyPicker != null && _computerBlack && !_computerRed
        && _game.Position.Side == 1 && _scripts[1] == null && !ReferenceEquals(_replyAskedGame, _game);

    private void PickReply()
    {
        if (!NeedsReplyPick || !IsComputerTurn) return;
        var game = _game;
        var node = _game.Current;
        _replyAskedGame = game;
        _replyAskedPly = node.Ply;
        // True only while the picker runs; the finally block clears it even if the picker throws.
        _pickingReply = true;
        (string Label, Game Game)? pick;
        try { pick = ReplyPicker!(game); }
        finally { _pickingReply = false; }
        // If the game or the current node changed while the picker was open, its answer is
        // discarded.
        if (!ReferenceEquals(game, _game) || !ReferenceEquals(node, _game.Current)) return;
        if (pick is { } line) _scripts[1] = line;
        ScheduleEngine(true);
        UpdateStatus();
    }

    /// <summary>悔棋退到挑应对之前：挑的作废，走到那里再问一次。</summary>
    private void ResetReplyPickAfterUndo()
    {
        // Resets only for an undo to a ply earlier than the one at which the pick was asked, in
        // the same game. For example, a pick at ply 6 followed by an undo to ply 4 asks again,
        // while staying at ply 6 keeps the pick.
        if (!ReferenceEquals(_replyAskedGame, _game) || _game.Current.Ply >= _replyAskedPly) return;
        _replyAskedGame = null;
        // Restores the script from game start, which may be null.
        _scripts[1] = _gameBlackScript;
    }

    /// <summary>轮到的电脑一方若在照谱走，返回谱上的下一着。</summary>
    private int? AiOpeningMove()
    {
        int side = _game.Position.Side;
        // Null unless the side to move is computer-played and has a script; otherwise the result
        // is whatever ScriptedOpening.Next gives for this game.
        return IsComputerSide(side) && _scripts[side] is { } script ? ScriptedOpening.Next(script.Game, _game) : null;
    }

    private string AiOpeningText()
    {
        // Collects script labels for computer-played sides, drops the nulls and merges duplicates,
        // so a shared label appears once.
        var names = new[] { 0, 1 }.Where(IsComputerSide).Select(s => _scripts[s]?.Script).OfType<string>().Distinct().ToList();
        return names.Count == 0 ? "" : " · 开局：" + string.Join("、", names);
    }

    /// <summary>AI 面板下的一条：电脑棋力、分析深度、开局谱开关和先手开局。</summary>
    private Control BuildAiControls()
    {
        var bar = new CardPanel { Dock = DockStyle.Bottom, Height = Theme.S(96), Padding = Theme.S(12, 8, 12, 6) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Card, WrapContents = true };
        Label Caption(string text) => new()
        {
            Text = text, AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.Font(10f), Margin = Theme.S(0, 7, 6, 0),
        };
        _levelBox.Font = _depthBox.Font = Theme.Font(10f);
        _levelBox.Width = Theme.S(150);
        _depthBox.Width = Theme.S(120);
        _levelBox.Margin = Theme.S(0, 2, 16, 0);
        _depthBox.Margin = Theme.S(0, 2, 0, 0);
        LevelCombo.Apply(_levelBox);
        foreach (var level in AppSettings.Levels) _levelBox.Items.Add(level.Name);
        _depthBox.Items.AddRange(DepthNames);
        _useOpeningsBox.Font = _pickReplyBox.Font = Theme.Font(10f);
        _useOpeningsBox.Margin = _pickReplyBox.Margin = Theme.S(0, 8, 12, 0);
        _openingButton.Font = Theme.Font(10f);
        _openingButton.Size = Theme.S(220, 32);
        _openingButton.AutoEllipsis = true;
        _openingButton.FlatStyle = FlatStyle.Flat;
        _openingButton.FlatAppearance.BorderColor = Theme.Border;
        _openingButton.BackColor = Theme.Card;
        _openingButton.ForeColor = Theme.AccentDark;
        _openingButton.Margin = Theme.S(0, 2, 0, 0);
        ShowAiOpening(null);
        _tips.SetToolTip(_levelBox, "电脑的棋力；下一步起生效。");
        _tips.SetToolTip(_depthBox, "棋局分析算多深（？？？＝一直算下去）。");
        _tips.SetToolTip(_useOpeningsBox, "电脑照选定的开局谱走前几步。");
        _tips.SetToolTip(_pickReplyBox, "电脑执黑时，红方走完开局后让你给电脑挑应对的开局。");

        // _syncingControls is set while SyncAiControls fills the boxes from settings, so these
        // handlers do not write those programmatic changes back.
        _levelBox.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingControls || _levelBox.SelectedIndex < 0) return;
            _settings.AiLevel = _levelBox.SelectedIndex;
            SettingsEdited?.Invoke();
            // The board style is applied again because the style for games against the computer
            // depends on AiLevel.
            ApplyBoardStyle();
            UpdateStatus();
        };
        _depthBox.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingControls || _depthBox.SelectedIndex < 0) return;
            _settings.AnalysisDepth = DepthChoices[_depthBox.SelectedIndex];
            SettingsEdited?.Invoke();
            if (_analysisOn) ScheduleEngine(AtTip);
        };
        _useOpeningsBox.CheckedChanged += (_, _) =>
        {
            if (_syncingControls) return;
            _settings.AiUseOpenings = _useOpeningsBox.Checked;
            SettingsEdited?.Invoke();
            // Turning openings off drops both scripts. Turning them on refills only red's, and
            // only when the computer plays red.
            if (!_useOpeningsBox.Checked) _scripts[0] = _scripts[1] = null;
            else if (_computerRed && _scripts[0] == null && RedOpeningProvider?.Invoke() is { } line) _scripts[0] = line;
            UpdateStatus();
        };
        _pickReplyBox.CheckedChanged += (_, _) =>
        {
            if (_syncingControls) return;
            _settings.AiPickReply = _pickReplyBox.Checked;
            SettingsEdited?.Invoke();
        };
        _openingButton.Click += (_, _) => AiOpeningPickRequested?.Invoke();

        flow.Controls.AddRange(new Control[] { Caption("电脑棋力"), _levelBox, Caption("分析深度"), _depthBox });
        // The flow break after the depth box moves the checkboxes and opening button onto a second
        // row.
        flow.SetFlowBreak(_depthBox, true);
        flow.Controls.AddRange(new Control[] { _useOpeningsBox, _pickReplyBox, _openingButton });
        bar.Controls.Add(flow);
        return bar;
    }

    private void SyncAiControls()
    {
        _syncingControls = true;
        // The clamp keeps a stored level that is out of range from throwing.
        _levelBox.SelectedIndex = Math.Clamp(_settings.AiLevel, 0, _levelBox.Items.Count - 1);
        int depth = _settings.AnalysisDepth == 0 ? 999 : _settings.AnalysisDepth;
        // A depth of 0 counts as 999, so it ranks as the deepest, and the choice nearest the saved
        // depth is selected. For example, a saved 0 exactly matches a choice of 0. Ties go to the
        // earlier choice because OrderBy is stable.
        _depthBox.SelectedIndex = Array.IndexOf(DepthChoices, DepthChoices.OrderBy(d => Math.Abs((d == 0 ? 999 : d) - depth)).First());
        _useOpeningsBox.Checked = _settings.AiUseOpenings;
        _pickReplyBox.Checked = _settings.AiPickReply;
        _syncingControls = false;
    }

    private void SyncHintButton()
    {
        if (_hintButton == null) return;
        _hintButton.Selected = _hintOn;
        // Hints are disabled in network games and when the computer plays both sides.
        _hintButton.Enabled = !IsNetGame && !(_computerRed && _computerBlack);
        _hintButton.Invalidate();
    }

    // ------------------------------------------------------------ 棋盘样式与看谱 ----

    /// <summary>载入时指定的样式优先；网络对弈用自选棋盘；否则按电脑棋力，人人对弈用木纹。</summary>
    private void ApplyBoardStyle()
    {
        // Order of precedence: the override, then the network style (if ByName gives null, the
        // next option is used), then a style picked by AI level. Math.Min(3, level / 2) maps
        // levels 0–1 to 0, 2–3 to 1, 4–5 to 2 and 6 and up to 3.
        _board.Style = _styleOverride
            ?? (IsNetGame ? BoardStyle.ByName(_settings.NetBoardStyle) : null)
            ?? (_computerRed || _computerBlack ? BoardStyle.All[Math.Min(3, _settings.AiLevel / 2)] : BoardStyle.Wood);
        _clockBar.Invalidate();
        _status.Invalidate();
        _gameInfo.Invalidate();
    }

    /// <summary>换成一盘新的网络棋局：不再是看谱，样式回到默认。</summary>
    private void ClearStyleOverride()
    {
        _styleOverride = null;
        _viewMode = false;
        ApplyViewMode();
        ApplyBoardStyle();
    }

    /// <summary>看谱时收起计时栏和状态行（推演时状态行仍要显示）。</summary>
    private void ApplyViewMode()
    {
        _clockBar.Visible = !_viewMode;
        // In view mode the status line stays visible only while a preview is open.
        _status.Visible = !_viewMode || _previewPos != null;
    }

    // ------------------------------------------------------------ 走子与按钮 ----

    private void OnBoardMove(int move)
    {
        // While previewing, board moves go to PreviewTry and the game itself is not touched.
        if (_previewPos != null)
        {
            PreviewTry(move);
            return;
        }
        // Clicks are ignored once the game is finished and when the move is illegal. A false
        // return from Play also stops here, before any clock or network work.
        if (GameFinished || !_game.Position.IsLegal(move)) return;
        StopReplay();
        CancelSearch();
        if (!_game.Play(move)) return;
        // 第一步就算开局：开表。
        if (_net == null && AwaitingStart) BeginClock();
        AfterChange(true, true);
        // The move is sent to the opponent after the local refresh.
        if (_net != null) NetSendMove(move);
    }

    /// <summary>“显示着法”键：开关推荐着法。</summary>
    private void ShowHint() => SetHint(!_hintOn);

    /// <summary>“立即走棋”：电脑在想就马上走出已算到的最好一着；轮到人时电脑代走一步。</summary>
    private void MoveNow()
    {
        if (RejectInNetGame("网络对弈中不能让电脑代走。")) return;
        if (_previewPos != null) { Info("正在局面推演，先点“恢复盘面”回到对局。"); return; }
        if (_gameOver != null) { Info("对局已经结束。"); return; }
        if (Paused) { Info("对局已暂停，点“继续对局”接着下。"); return; }
        // When the computer is already searching, cancelling its token is the whole action, and
        // nothing new starts.
        if (_searching && _purpose is SearchPurpose.ComputerMove or SearchPurpose.PlayForSide)
        {
            _cts?.Cancel();
            return;
        }
        StopReplay();
        if (AwaitingStart) BeginClock();
        // On the computer's turn the engine is scheduled; on the human's turn a PlayForSide search
        // plays for the human.
        if (IsComputerTurn) ScheduleEngine(true);
        else StartSearch(SearchPurpose.PlayForSide);
    }

    /// <summary>走棋后预先拉起复盘用的外部引擎，终局点评时不用再等它们启动。</summary>
    private void WarmReviewEngines()
    {
        // The flag stays set while a warm-up is in progress, so overlapping calls return at once.
        if (_reviewWarming) return;
        var (location, threads, hash) = ReviewEngineSetup();
        if (location == null) return;
        var key = PoolKey(location, threads, hash);
        int need;
        lock (_reviewPool)
        {
            // A different location, thread count or hash size gives a different key, so the old
            // pool is discarded first.
            if (_reviewPoolKey != key) DisposeReviewPool(key);
            // The shortfall is read under the lock. Nothing starts when the pool already has
            // ReviewWorkers engines or more.
            need = ReviewWorkers - _reviewPool.Count;
        }
        if (need <= 0) return;
        _reviewWarming = true;
        _ = WarmReviewPoolAsync(key, need, threads, hash, location);
    }

    /// <summary>复盘的一路（在后台线程上）：逐个局面评分，结果交回界面线程。</summary>
    private void Review(Game game, UciEngine? engine, List<(MoveNode Node, Position After)> chunk, int ms, CancellationToken token)
    {
        // When no UCI engine is supplied, each chunk uses its own built-in SearchEngine.
        var builtin = engine == null ? new SearchEngine(16) : null;
        try
        {
            foreach (var (node, after) in chunk)
            {
                if (token.IsCancellationRequested) return;
                // Default for a position with no legal move: the side to move is mated. Scores are
                // from red's view, so red to move gives −Mate and black to move gives +Mate, with
                // no best move.
                int red = after.Side == 0 ? -EngineScore.Mate : EngineScore.Mate, best = 0;
                if (after.HasLegalMove())
                {
                    var result = engine != null
                        ? engine.SearchAsync(after, new SearchLimits(0, ms, 0, false), token, null).GetAwaiter().GetResult()
                        : builtin!.Search(after, 64, ms, token);
                    if (token.IsCancellationRequested) return;
                    // The engine scores for the side to move; negating when black is to move turns
                    // this into red's view.
                    red = after.Side == 0 ? result.Score : -result.Score;
                    best = result.BestMove;
                }
                OnUiThread(() => OnReviewed(game, node, red, best));
            }
            OnUiThread(() =>
            {
                // Only the current review, with a matching token and every position done, clears
                // _reviewCts and redraws. A stale review's completion does nothing.
                if (_reviewCts == null || _reviewCts.Token != token || _reviewDone < _reviewTotal) return;
                _reviewCts = null;
                UpdateCurve();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            OnUiThread(() =>
            {
                // Errors from a review that has already been replaced are ignored.
                if (_reviewCts == null || _reviewCts.Token != token) return;
                _reviewEngine = "分析出错：" + ex.Message;
                CancelReview();
                UpdateCurve();
            });
        }
    }

    private void OnUiThread(Action action)
    {
        try
        {
            // BeginInvoke queues the action without waiting. The exception is caught for the case
            // where the page is torn down between the check and the call.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
        }
        catch (InvalidOperationException) { /* 页面已销毁 */ }
    }

    /// <summary>AI 排序菜单的一行：名次、着法、走子方视角的评分；点了就走这一着。</summary>
    private void AddRankedMove(ContextMenuStrip menu, MoveNode from, Position before, HashSet<int> tried, int best,
                               string rank, int move, int score)
    {
        // Mate scores read "N 步杀" when positive and "被 N 步杀" when negative; other scores use
        // DescribeScore.
        string value = EngineScore.IsMate(score)
            ? (score > 0 ? $"{EngineScore.MateInMoves(score)} 步杀" : $"被 {-EngineScore.MateInMoves(score)} 步杀")
            : DescribeScore(score).ScoreText;
        // The gap is shown in pawns with one decimal. For example, a best of 150 and a score of 30
        // gives "比最优少 1.2 兵"; nothing is shown when the score is not below the best.
        string gap = score < best ? $"，比最优少 {(Centipawns(best) - Centipawns(score)) / 100.0:0.0} 兵" : "";
        var item = new ToolStripMenuItem($"\u3000{(rank.Length > 0 ? rank + "：" : "")}{Notation.ToChinese(before, move)}"
                                         + $"（{value}{gap}{(tried.Contains(move) ? "，已走过" : "")}）");
        item.Click += (_, _) => PlayAlternative(from, move);
        menu.Items.Add(item);
    }

    /// <summary>比最优少两个兵以上，算要避开的坏着。</summary>
    private static bool IsAvoidable((int Move, int Score) s, int best) => Centipawns(best) - Centipawns(s.Score) > 200;

    private static int Centipawns(int score) => ClampScore(score);

    /// <summary>一方还剩哪些子，如“车2 马2 炮2 仕2 相2 兵5”。</summary>
    private static string PieceCounts(Position pos, int side)
    {
        // Piece types are listed in a fixed order, and a type appears only while that side has at
        // least one. When none remain, only the king is named.
        var parts = new[] { Piece.Rook, Piece.Knight, Piece.Cannon, Piece.Advisor, Piece.Elephant, Piece.Pawn }
            .Select(type => Piece.Make(side, type))
            .Where(piece => pos.Count(piece) > 0)
            .Select(piece => Piece.NotationName(piece) + pos.Count(piece));
        string text = string.Join(" ", parts);
        return text.Length > 0 ? text : "只剩" + Piece.NotationName(Piece.Make(side, Piece.King));
    }

    /// <summary>点评里的着法位置，如“第 12 回合”。</summary>
    private string MoveNumberText(MoveNode node) => $"第 {_game.MoveNumber(node)} 回合";
}
