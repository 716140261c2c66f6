/*
 * Keeps the play page in step with the game position and runs the engine work that follows each
 * change. AfterChange refreshes the board, move list, info panels and status, uses DetectGameOver
 * to spot a finished game, and calls ScheduleEngine. ScheduleEngine picks one search purpose and
 * hands it to StartSearch. StartSearch runs as an async method on the UI thread: each run takes a
 * fresh _searchId and checks that id after every await, so a run that has been superseded exits
 * quietly. Its results flow through ShowInfo into the AI panel, the evaluation curve and the
 * analysis list, and computer moves go back through _game.Play and AfterChange. Undo, navigation
 * and replay call CancelSearch or AfterChange, so the engine always restarts on the position now
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Chess.Core;
using Chess.Data;
using Chess.Engine;

namespace Chess.UI;

internal sealed partial class PlayPage
{
    /// <summary>局面改变之后：刷新所有显示；需要时让引擎出棋。</summary>
    private void AfterChange(bool allowComputer, bool announce)
    {
        // The preview is ended first so that everything below works on the real game position and
        // not on a previewed one.
        if (_previewPos != null)
        {
            EndPreview(false);
        }

        _board.Position = _game.Position;
        // The root node has no parent move, so no last-move marker is drawn there; the old hint
        // arrow belonged to the previous position and is cleared.
        _board.LastMove = _game.Current.Parent != null ? _game.Current.Move : 0;
        _board.HintMove = 0;
        _gameOver = DetectGameOver(out string result);
        // The Result header is written only for announced changes, so browsing back onto a
        // finished position does not rewrite the headers.
        if (_gameOver != null && announce)
        {
            _game.Headers["Result"] = result;
        }

        // In a network game the finished flag is updated only at the tip of the line (no
        // children), so stepping back through history leaves it unchanged.
        if (_net != null && _game.Current.Children.Count == 0)
        {
            _netFinished = _gameOver != null;
        }

        RebuildMoveList();
        UpdateComment();
        UpdateInfo();
        UpdateGameInfo();
        // The panel is reset before ScheduleEngine so that any search it starts can later
        // overwrite the neutral text through ShowInfo; UpdateStatus runs afterwards so it sees the
        // new _searching state.
        ResetAiPanel();
        ScheduleEngine(allowComputer);
        UpdateStatus();
        // Move effects play only for an announced move that is not at the root; every other change
        // clears leftover effects.
        if (announce && _game.Current.Parent != null)
        {
            OnMovePlayed();
        }
        else
        {
            _board.ClearEffects();
        }

        // 对局一结束就上报结果。
        if (_gameOver != null && announce)
        {
            AnnounceGameOver(null);
        }

        UpdateClockBar();
        UpdateNetUi();
    }

    /// <summary>
    /// Returns the text explaining why the game is over, or null while it goes on, and sets result
    /// to a PGN-style result ("*" while ongoing). The checks run in a fixed order: forced end, no
    /// legal move, repetition, move-count rule, then lack of attacking material.
    /// </summary>
    private string? DetectGameOver(out string result)
    {
        result = "*";
        // 对手认输/超时/掉线时由我们强制结束，以具体原因为准。
        if (_forcedEndText != null && ReferenceEquals(_forcedEndNode, _game.Current))
        {
            result = _forcedEndResult;
            return _forcedEndText;
        }

        Position pos = _game.Position;
        int side = pos.Side;
        string sideName = Piece.SideName(side);
        string other = Piece.SideName(side ^ 1);

        if (!pos.HasLegalMove())
        {
            // With no legal move the side to move loses, in check or not; side 0 is the
            // first-named side in the result, so its loss gives "0-1".
            result = side == 0 ? "0-1" : "1-0";
            if (!pos.InCheck)
            {
                return $"{sideName}无子可动（困毙），{other}胜";
            }

            string? name = MateNames.Recognize(pos);
            return name == null ? $"{sideName}被将死，{other}胜" : $"{sideName}被将死（{name}），{other}胜";
        }

        // The verdict says which side the repetition penalty falls on, and penalty holds the
        // wording of the offence used in the message.
        RepetitionVerdict verdict = pos.CheckRepetition(2, out _, out string penalty);
        if (verdict == RepetitionVerdict.SideToMoveWins)
        {
            // SideToMoveWins means the opponent broke the rule, so the point goes to the side to
            // move: with side 0 to move the result is "1-0".
            result = side == 0 ? "1-0" : "0-1";
            return $"{other}{penalty}，判负，{sideName}胜";
        }

        if (verdict == RepetitionVerdict.SideToMoveLoses)
        {
            result = side == 0 ? "0-1" : "1-0";
            return $"{sideName}{penalty}，判负，{other}胜";
        }

        if (verdict == RepetitionVerdict.Draw)
        {
            result = "1/2-1/2";
            return "同一局面重复三次（双方都是允许着法），判和";
        }

        // 120 half-moves means 60 moves by each side, which matches the message text.
        if (pos.HalfmoveClock >= 120)
        {
            result = "1/2-1/2";
            return "双方 60 回合未吃子，判和";
        }

        // A draw is declared only when neither side has attacking material; one side having some
        // is enough to continue.
        if (!pos.HasAttackers(0) && !pos.HasAttackers(1))
        {
            result = "1/2-1/2";
            return "双方都没有进攻子力，判和";
        }

        return null;
    }

    /// <summary>配局与局面信息只读自 Game.Headers。</summary>
    private void UpdateGameInfo()
    {
        // Local helper that returns the trimmed header value, or an empty string when the key is
        // missing.
        string H(string key) => _game.Headers.TryGetValue(key, out string? value) ? value.Trim() : "";

        string library = H("Library");
        // Without a Library header the whole info line is hidden, whatever the other headers
        // contain.
        if (library.Length == 0)
        {
            _gameInfo.Visible = false;
            return;
        }

        List<string> parts = new() { library };
        if (H("Date").Length > 0)
        {
            parts.Add(H("Date"));
        }

        string red = H("Red");
        string black = H("Black");
        if (red.Length > 0 || black.Length > 0)
        {
            // The result is phrased from Red's side; for example Red "A", Black "B" and Result
            // "0-1" give "A 先负 B", while "*" or a missing result gives the neutral "对".
            string verdict = H("Result") switch
            {
                "1-0" => "先胜",
                "0-1" => "先负",
                "1/2-1/2" => "先和",
                _ => "对",
            };
            parts.Add($"{(red.Length > 0 ? red : "红方")} {verdict} {(black.Length > 0 ? black : "黑方")}");
        }
        else if (H("Event").Length > 0)
        {
            parts.Add(H("Event"));
        }

        if (H("Site").Length > 0)
        {
            parts.Add("出处：" + H("Site") + (H("Round").Length > 0 ? " " + H("Round") : ""));
        }

        if (H("Opening").Length > 0)
        {
            parts.Add("开局：" + H("Opening"));
        }

        _gameInfo.Text = string.Join(" · ", parts);
        _gameInfo.Visible = true;
    }

    /// <summary>当前对局是否已经结束。</summary>
    private bool GameFinished => _gameOver != null || (_net != null && _netFinished);

    private void UpdateStatus()
    {
        _undoButton.Enabled = !GameFinished;
        // Network games and the lobby have their own status lines and return before the local mode
        // text is built.
        if (_net != null)
        {
            UpdateNetStatus();
            return;
        }

        if (InLobby)
        {
            UpdateLobbyStatus();
            return;
        }

        // (false, true) falls through to the default arm, meaning the computer plays Black.
        string mode = (_computerRed, _computerBlack) switch
        {
            (false, false) => "人人对弈",
            (true, true) => "电脑自战",
            (true, false) => "人机对战 · 电脑执红",
            _ => "人机对战 · 电脑执黑",
        };
        if (_computerRed || _computerBlack)
        {
            string engine = _settings.UseExternalEngine ? _engines.Current.Name : "AZ引擎";
            mode += " · " + engine + " · " + AppSettings.Levels[_settings.AiLevel].Name + AiOpeningText();
        }

        string turn;
        if (_gameOver != null)
        {
            turn = _gameOver;
        }
        else
        {
            turn = Piece.SideName(_game.Position.Side) + "走棋";
            if (_game.Position.InCheck)
            {
                turn += "（被将军）";
            }
        }

        // The tail comes from the first matching state in this order: awaiting start, paused,
        // replaying, searching, then the computer's turn with no search running.
        string tail = "";
        if (AwaitingStart)
        {
            tail = " · 点“开始对局”正式开始" + (_computerRed || _computerBlack ? "（开始前可在右下角选开局库、改棋力）" : "");
        }
        else if (Paused)
        {
            tail = " · 已暂停，点“继续对局”接着下";
        }
        else if (_replayTimer.Enabled)
        {
            tail = " · 回放中";
        }
        else if (_searching)
        {
            // Evaluate runs quietly in the background, so it adds no tail.
            tail = _purpose switch
            {
                SearchPurpose.ComputerMove or SearchPurpose.PlayForSide => " · 电脑思考中…",
                SearchPurpose.Hint => " · 正在计算推荐着法…",
                SearchPurpose.Evaluate => "",
                _ => " · 分析中",
            };
        }
        else if (_gameOver == null && IsComputerTurn)
        {
            tail = " · 浏览中，点“立即走棋”让电脑继续";
        }

        _status.Text = mode + "    " + turn + tail;
        _status.ForeColor = _gameOver != null ? Theme.Red : StatusColor;
    }

    /// <summary>
    /// Always cancels the running search first, then starts at most one new purpose, by priority:
    /// computer move, analysis, hint (only on the human's turn), otherwise a quiet evaluation.
    /// </summary>
    private void ScheduleEngine(bool allowComputer)
    {
        CancelSearch();
        // No engine work at all when the game is over, during replay, in a network game or in the
        // lobby.
        if (_gameOver != null || _replayTimer.Enabled || _net != null || InLobby)
        {
            return;
        }

        if (_previewPos != null)
        {
            return; // 正在预览某一手的局面：不分析、也不让电脑出棋
        }

        if (IsComputerTurn && allowComputer && !Paused && !AwaitingStart)
        {
            if (NeedsReplyPick)
            {
                // PickReply is posted with BeginInvoke so that it runs after the current
                // AfterChange has finished, not inside it.
                BeginInvoke(new Action(PickReply));
                return;
            }

            StartSearch(SearchPurpose.ComputerMove);
        }
        else if (_analysisOn)
        {
            StartSearch(SearchPurpose.Analysis);
        }
        else if (_hintOn && !IsComputerTurn)
        {
            StartSearch(SearchPurpose.Hint);
        }
        else
        {
            StartSearch(SearchPurpose.Evaluate);
        }
    }

    /// <summary>让正在进行的计算立即停下来（搜索线程会尽快退出）。</summary>
    private void CancelSearch()
    {
        // Raising _searchId makes every pending StartSearch continuation and every queued ShowInfo
        // callback stale, since each compares the id it captured; _searching is cleared at once so
        // the status shows idle.
        _searchId++;
        _cts?.Cancel();
        _searching = false;
    }

    /// <summary>
    /// 在后台线程上启动一次思考。所有显示相关的信息都通过 <see cref="Control.BeginInvoke(Delegate)"/> 切回界面线程，
    /// 而搜索本身使用的是状态的副本，因此不会受到局面继续变化的影响。
    /// </summary>
    private async void StartSearch(SearchPurpose purpose)
    {
        // The new id is captured before the previous run's token is cancelled; every later await
        // is followed by a check against it.
        int id = ++_searchId;
        _cts?.Cancel();
        if (_task != null)
        {
            try
            {
                // Only the previous task's completion matters here; any exception it throws is
                // swallowed.
                await _task; // 等上一次算完（它被取消后会很快结束）
            }
            catch
            {
            }
        }

        // If another StartSearch or a CancelSearch ran during the wait, this run is stale and
        // stops; the same check follows each await below.
        if (id != _searchId)
        {
            return;
        }

        _searching = true;
        _purpose = purpose;
        UpdateStatus();

        // 推荐着法一律用内置引擎。
        IChessEngine engine = await _engines.EnsureAsync();
        if (purpose == SearchPurpose.Hint)
        {
            engine = _engines.Builtin;
        }

        if (id != _searchId)
        {
            return;
        }

        // Each distinct LastError is shown once; the dialog is modal, so the id is checked again
        // after it closes.
        if (_engines.LastError != null && _shownEngineError != _engines.LastError)
        {
            _shownEngineError = _engines.LastError;
            PaperBox.Tell(FindForm(), "引擎", "外部引擎启动失败，已改用AZ引擎。\n\n" + _engines.LastError, "知道了");
            if (id != _searchId)
            {
                return;
            }
        }

        // The engine searches a clone, and the node is captured so results are filed under the
        // searched node even if the user moves on.
        Position root = _game.Position.Clone();
        MoveNode node = _game.Current;
        StrengthLevel level = AppSettings.Levels[_settings.AiLevel];
        // The second SearchLimits argument works as a time in milliseconds, as the hint case
        // shows: with HintSeconds 3 the hint gets the larger of 3000 and the strongest level's
        // built-in time. Analysis with depth 0 runs without limit.
        SearchLimits limits = purpose switch
        {
            SearchPurpose.ComputerMove => level.Limits(engine is UciEngine),
            SearchPurpose.Analysis => _settings.AnalysisDepth > 0
                ? new SearchLimits(_settings.AnalysisDepth, 0, 0)
                : SearchLimits.Infinite,
            SearchPurpose.Evaluate => new SearchLimits(_settings.AnalysisDepth, 500, 0),
            SearchPurpose.PlayForSide => new SearchLimits(0, 300, 0),
            _ => new SearchLimits(_settings.AnalysisDepth,
                Math.Max(_settings.HintSeconds * 1000, AppSettings.Levels[^1].BuiltinTimeMs), 0), // 推荐：按设定秒数充分计算
        };

        // Timing starts here, so the manners check and the opening delays count toward the minimum
        // thinking time below.
        Stopwatch started = Stopwatch.StartNew();
        CancellationTokenSource cts = new();
        _cts = cts;
        _ai.EngineName = engine.Name;
        // Rows from computer moves are kept; every other purpose starts a fresh list.
        if (purpose != SearchPurpose.ComputerMove)
        {
            _analysisList.Items.Clear();
        }

        _engineLabel.Text = "引擎：" + engine.Name;
        _ai.Invalidate();

        // 电脑出棋时先看所选开局有没有下一步。
        int? scripted = purpose == SearchPurpose.ComputerMove ? AiOpeningMove() : null;

        // 电脑按风度认输或请和。
        string? drawRemark = null;
        // Manners are judged only for a computer move with no scripted opening move; the self-play
        // draw check is the alternative branch.
        if (purpose == SearchPurpose.ComputerMove && scripted == null && MannersActive)
        {
            var (act, remark) = await JudgeManners(engine, root, node, cts.Token);
            if (id != _searchId)
            {
                return;
            }

            // _resignDeclined holds the Game object, so a refused resignation blocks further
            // resigning only in this game.
            if (act == HumanManners.Act.Resign && !ReferenceEquals(_resignDeclined, _game))
            {
                try
                {
                    await Task.Delay(600, cts.Token); // 先停顿一下再开口
                }
                catch (TaskCanceledException)
                {
                }

                if (id != _searchId)
                {
                    return;
                }

                Say("电脑认输");
                // When the test hook is set, it answers in place of the dialog.
                bool accept = AnswerResignForTest?.Invoke(remark)
                              ?? PaperBox.Ask(FindForm(), "电脑认输", "电脑认输：“" + remark + "”\n\n接受认输吗？选“继续下棋”电脑就接着下，这盘不再认输。", "接受认输", "继续下棋");
                // After the modal question, stop if the run went stale or the game ended
                // meanwhile.
                if (id != _searchId || _gameOver != null)
                {
                    return;
                }

                if (accept)
                {
                    _searching = false;
                    ComputerResign(remark);
                    return;
                }

                _resignDeclined = _game; // 这盘不再认输
            }
            else if (act == HumanManners.Act.OfferDraw)
            {
                // The draw offer is kept until after the move is played.
                drawRemark = remark; // 走完这一手再提和
            }
        }
        // 电脑自战：看是否该判和。
        else if (purpose == SearchPurpose.ComputerMove && scripted == null && SelfPlayDrawActive)
        {
            string? draw = await JudgeSelfPlayDraw(engine, root, node, cts.Token);
            if (id != _searchId)
            {
                return;
            }

            if (draw != null)
            {
                _searching = false;
                ForceEnd("1/2-1/2", "电脑自战：" + draw, draw, "判和");
                return;
            }
        }

        if (purpose == SearchPurpose.ComputerMove)
        {
            // A scripted opening move comes first, then a random book move; the engine searches
            // only if neither exists.
            int? book = scripted ?? OpeningVariety.Pick(root, node.Ply, _openingRng);
            if (book is int bookMove)
            {
                // 走开局库一步也稍作停顿，并等语音说完再走。
                try
                {
                    await Task.Delay(NoThinkDelayForTest ? 0 : _openingRng.Next(500, 1200), cts.Token);
                }
                catch (TaskCanceledException)
                {
                }

                if (id != _searchId)
                {
                    return;
                }

                await WaitSpeechAsync(cts.Token);
                if (id != _searchId)
                {
                    return;
                }

                _searching = false;
                // The hash comparison makes sure the position has not changed since root was
                // cloned; if the move cannot be played, only the status is refreshed.
                if (_game.Position.Hash == root.Hash && _game.Play(bookMove))
                {
                    AfterChange(true, true);
                }
                else
                {
                    UpdateStatus();
                }

                return;
            }
        }

        // The progress callback runs off the UI thread; it is posted with BeginInvoke only while
        // the window handle exists, and the id check on the UI thread drops progress from stale
        // runs.
        _task = engine.SearchAsync(root, limits, cts.Token, info =>
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() => { if (id == _searchId) ShowInfo(root, node, info, purpose); }));
            }
        });

        SearchResult result;
        try
        {
            result = await _task;
        }
        catch (Exception error)
        {
            if (id != _searchId)
            {
                return;
            }

            // 外部引擎出错：记住原因，下次不再反复拉起。
            _searching = false;
            // Only external-engine failures are recorded; clearing _shownEngineError lets the next
            // LastError message be shown.
            if (engine is UciEngine)
            {
                _engines.MarkExternalFailed(error.Message);
                _shownEngineError = null;
            }

            UpdateStatus();
            PaperBox.Tell(FindForm(), "引擎", "引擎出错：" + error.Message, "知道了");
            return;
        }

        if (id != _searchId)
        {
            return;
        }

        // A computer move waits at least the larger of 400 and result.ThinkMs milliseconds in
        // total; for example, a result after 150 ms with ThinkMs 0 waits about 250 ms more.
        int minimumMs = purpose == SearchPurpose.ComputerMove && !NoThinkDelayForTest
            ? Math.Max(400, result.ThinkMs) // 电脑好像在认真思考，而不是瞬间出棋
            : 0;
        if (started.ElapsedMilliseconds < minimumMs)
        {
            try
            {
                await Task.Delay((int)(minimumMs - started.ElapsedMilliseconds), cts.Token);
            }
            catch (TaskCanceledException)
            {
            }

            if (id != _searchId)
            {
                return;
            }
        }

        if (purpose == SearchPurpose.ComputerMove)
        {
            await WaitSpeechAsync(cts.Token); // 等语音说完再走
            if (id != _searchId)
            {
                return;
            }
        }

        _searching = false;
        switch (purpose)
        {
            case SearchPurpose.ComputerMove:
            case SearchPurpose.PlayForSide:
                // The same guards as the book move: a nonzero move, an unchanged position hash,
                // and a successful Play.
                if (result.BestMove != 0 && _game.Position.Hash == root.Hash && _game.Play(result.BestMove))
                {
                    AfterChange(true, true);
                    if (drawRemark != null)
                    {
                        // 走子之后再提和。
                        BeginInvoke(new Action(() => ComputerOffersDraw(drawRemark, _game.Current)));
                    }

                    return;
                }

                break;
            case SearchPurpose.Hint:
            case SearchPurpose.Evaluate:
                if (result.BestMove != 0)
                {
                    if (purpose == SearchPurpose.Hint)
                    {
                        // The arrow appears only if hints are still on when the result arrives.
                        _board.HintMove = _hintOn ? result.BestMove : 0;
                    }

                    // The final result is shown even with no progress reports; without a PV it
                    // falls back to the best move alone.
                    int[] pv = result.Pv.Length > 0 ? result.Pv : new[] { result.BestMove };
                    ShowInfo(root, node, new SearchInfo(result.Depth, result.Score, result.Nodes, 0, pv), purpose);
                }

                break;
        }

        UpdateStatus();
    }

    /// <summary>等语音说完；测试中免等时立即返回。</summary>
    private Task WaitSpeechAsync(CancellationToken token)
        => NoThinkDelayForTest ? Task.CompletedTask : SoundFx.WaitQuietAsync(6000, token);

    /// <summary>开局库给这个局面随机挑的一步；没有就返回 null。按结点缓存，浏览时是同一着。</summary>
    private int? OpeningHint(Position root, MoveNode node)
    {
        // Hints are cached per node, so returning to a node shows the same random pick.
        if (_openingHints.TryGetValue(node, out int cached))
        {
            return cached;
        }

        if (OpeningVariety.Pick(root, node.Ply, _openingRng) is not int move)
        {
            return null;
        }

        // The cache is cleared all at once after it grows past 500 entries, which bounds its size.
        if (_openingHints.Count > 500)
        {
            _openingHints.Clear();
        }

        _openingHints[node] = move;
        return move;
    }

    /// <summary>
    /// 把一次计算的结果显示在 AI 分析面板与评分曲线上，并把推荐着法写在面板上。
    /// <paramref name="redraw"/> 为 true 时不再往分析列表里添行。
    /// </summary>
    private void ShowInfo(Position root, MoveNode node, SearchInfo info, SearchPurpose purpose, bool redraw = false)
    {
        // When a human plays at least one side, the computer's own search goes only into the
        // analysis list and leaves the panel, curve and arrow untouched.
        if ((purpose == SearchPurpose.ComputerMove || purpose == SearchPurpose.PlayForSide) && (!_computerRed || !_computerBlack))
        {
            if (info.Pv.Length > 0)
            {
                AddAnalysisRow(info, DescribeScore(root.Side == 0 ? info.Score : -info.Score).ScoreText, PvToChinese(root, info.Pv, 10));
            }

            return;
        }

        _lastShown = (root, node, info, purpose);
        // Engine scores are from the side to move and are turned into Red's view: Black to move
        // with +50 gives -50.
        int redScore = root.Side == 0 ? info.Score : -info.Score;
        // A curve entry is replaced only by a result of equal or greater depth; book results at
        // depth 0 are never stored.
        if (info.Depth > 0 && (!_curve.TryGetValue(node, out var entry) || info.Depth >= entry.Depth))
        {
            _curve[node] = (redScore, info.Depth);
        }

        UpdateCurve();
        _ai.DepthText = info.Depth == 0 ? "开局库" : $"深度: {info.Depth}";
        _ai.RedScore = redScore;
        (_ai.EvalText, _ai.ScoreText, _ai.EvalColor) = DescribeScore(redScore);

        List<string> pvText = PvToChinese(root, info.Pv, 10);
        // A book hint is looked up only with hints on and for Analysis or Hint purposes.
        int? book = _hintOn && purpose is SearchPurpose.Analysis or SearchPurpose.Hint ? OpeningHint(root, node) : null;
        List<string> lines = new();
        if (!_hintOn)
        {
            lines.Add("（显示着法已关闭，点“显示着法”看推荐着法）");
        }
        else if (book is int bookMove)
        {
            lines.Add(Piece.SideName(root.Side) + "推荐：" + Notation.ToChinese(root, bookMove) + "（开局常见走法里挑了一种）");
            // Up to five other book candidates are listed, leaving out the one already shown.
            List<string> others = OpeningVariety.Candidates(root).Where(c => c.Move != bookMove).Take(5)
                .Select(c => Notation.ToChinese(root, c.Move)).ToList();
            if (others.Count > 0)
            {
                // 列出其余几种备选
                lines.Add("也可以走：" + string.Join("、", others));
            }
        }
        else if (pvText.Count > 0)
        {
            string sideName = Piece.SideName(root.Side);
            lines.Add(sideName + "推荐：" + pvText[0]);
            if (pvText.Count > 1)
            {
                lines.Add("主要变化：" + string.Join(" ", pvText));
            }
        }

        if (purpose == SearchPurpose.Analysis && info.Pv.Length > 0)
        {
            // 只在分析模式下记下评分，用来评价上一着。
            _evals[node] = (redScore, info.Depth, info.Pv[0]);
            // Scores are stored per node so that a later analysis of the next node can compare
            // against them in JudgeLastMove.
            string? grade = JudgeLastMove(node);
            if (grade != null)
            {
                lines.Add(grade);
            }
        }

        _ai.Suggestion = string.Join("\n", lines);
        _ai.Invalidate();
        if (purpose is SearchPurpose.Analysis or SearchPurpose.Hint)
        {
            // The board arrow prefers the book move over the first PV move and is cleared when
            // hints are off.
            _board.HintMove = _hintOn ? book ?? (info.Pv.Length > 0 ? info.Pv[0] : 0) : 0;
        }

        // A redraw repaints the panel without adding a duplicate row.
        if (info.Pv.Length > 0 && !redraw)
        {
            AddAnalysisRow(info, _ai.ScoreText, pvText);
        }
    }

    /// <summary>
    /// Adds the newest row at the top and keeps at most 60 rows by dropping the oldest from the
    /// bottom.
    /// </summary>
    private void AddAnalysisRow(SearchInfo info, string scoreText, List<string> pvText)
    {
        ListViewItem row = new(info.Depth.ToString());
        row.SubItems.Add(scoreText);
        row.SubItems.Add(FormatNodes(info.Nodes));
        row.SubItems.Add($"{info.ElapsedMs / 1000.0:0.0}s");
        row.SubItems.Add(string.Join(" ", pvText));
        _analysisList.Items.Insert(0, row); // 新的在最前面
        while (_analysisList.Items.Count > 60)
        {
            _analysisList.Items.RemoveAt(_analysisList.Items.Count - 1);
        }
    }



    /// <summary>更新评分曲线：始终沿着主变化一路显示到最深的着法，当前着法高亮。</summary>
    private void UpdateCurve()
    {
        // The path runs from the root through the current node and then follows first children to
        // the end of that line.
        MoveNode node = _game.Current;
        while (node.Children.Count > 0)
        {
            node = node.Children[0];
        }

        List<MoveNode> path = new();
        for (MoveNode? n = node; n != null; n = n.Parent)
        {
            path.Add(n);
        }

        path.Reverse();
        _curveNodes = path;
        SyncReviewGame();
        // A review evaluation takes priority over a live curve score; nodes with neither get null
        // and show as gaps.
        _ai.Curve = path.Select(n => _reviewEval.TryGetValue(n, out var ev) ? ev.Score
            : _curve.TryGetValue(n, out var cb) ? cb.Score : (int?)null).ToArray();
        _ai.CurveMarks = path.Select(n => _grades.TryGetValue(n, out var g) ? GradeColor(g.Grade) : (Color?)null).ToArray();
        _ai.Review = ReviewText();
        _ai.CurveCurrent = path.IndexOf(_game.Current);
        _ai.Invalidate();
        UpdateGameReport();
    }

    /// <summary>局面变动后：把 AI 面板复位成中性文字。</summary>
    private void ResetAiPanel()
    {
        // The curve is rebuilt and _lastShown dropped, so no earlier result is redrawn onto the
        // new position.
        UpdateCurve();
        _lastShown = null;
        _ai.DepthText = "";
        _ai.RedScore = null;
        _ai.ScoreText = "";
        _ai.EvalColor = Theme.TextMuted;
        // The neutral text is chosen by priority: game over, self-play, the computer's turn
        // without analysis, network or lobby, otherwise evaluating.
        if (_gameOver != null)
        {
            _ai.EvalText = "对局结束";
            _ai.Suggestion = _gameOver;
        }
        else if (_computerRed && _computerBlack)
        {
            _ai.EvalText = "电脑自战中";
            _ai.Suggestion = "电脑自战时显示电脑自己的计算结果（按所选棋力，深度有限）。";
        }
        else if (IsComputerTurn && !_analysisOn)
        {
            _ai.EvalText = "电脑思考中";
            _ai.Suggestion = "电脑走完后评估局面。";
        }
        else if (_net != null || InLobby)
        {
            // 联机局/大厅：不用本机 AI
            _ai.EvalText = "网络对弈";
            _ai.Suggestion = "网络对弈中不用 AI。";
        }
        else
        {
            _ai.EvalText = "评估中";
            _ai.Suggestion = "正在评估当前局面……";
        }

        _ai.Invalidate();
    }

    /// <summary>拿刚走的这一着跟上一着的评分比，给出简短的好坏评价。</summary>
    private string? JudgeLastMove(MoveNode node)
    {
        static string Score(int score) => DescribeScore(score).ScoreText;
        MoveNode? parent = node.Parent;
        if (parent == null || !_evals.TryGetValue(parent, out var before) || !_evals.TryGetValue(node, out var after))
        {
            return null;
        }

        // Both evaluations need depth 4 or more, otherwise no grade is given.
        if (before.Depth < 4 || after.Depth < 4)
        {
            return null;
        }

        bool red = _game.IsRedMove(node);
        // loss is the score change seen from the mover's side, and negative means worse; if
        // Centipawns returns the scores as they are, Red going from +100 to -50 gives -150, which
        // is a "疑问手".
        int loss = (Centipawns(after.Score) - Centipawns(before.Score)) * (red ? 1 : -1);
        // Playing the engine's first choice is graded as good whatever the score change.
        bool best = node.Move == before.Best; // 走出了计算线首选的着法就是好棋
        string tag = best ? "好棋（与 AI 首选一致）"
            : loss >= -30 ? "正常"
            : loss >= -80 ? "稍缓"
            : loss >= -200 ? "疑问手"
            : loss >= -400 ? "失误"
            : "败着";
        string text = $"上一着（{(red ? "红" : "黑")}）{node.Notation}：{Score(before.Score)} → {Score(after.Score)}，{tag}";
        if (!best && loss < -30 && before.Best != 0)
        {
            // The position before the move is rebuilt from StartFen along the path to the parent,
            // so that the preferred move can be written in notation.
            Position pos = new(_game.StartFen);
            foreach (MoveNode m in PathTo(parent))
            {
                pos.MakeMove(m.Move);
            }

            if (pos.IsLegal(before.Best))
            {
                text += "，AI 首选 " + Notation.ToChinese(pos, before.Best);
            }
        }

        return text;
    }

    /// <summary>
    /// Returns the nodes from the root's child down to node, leaving out the root; the stack yields
    /// the last pushed, nearest-to-root node first.
    /// </summary>
    private static IEnumerable<MoveNode> PathTo(MoveNode node)
    {
        Stack<MoveNode> stack = new();
        for (MoveNode n = node; n.Parent != null; n = n.Parent)
        {
            stack.Push(n);
        }

        return stack;
    }

    private static (string EvalText, string ScoreText, Color EvalColor) DescribeScore(int redScore)
    {
        // Mate scores are shown as a count of moves to mate, not in pawns.
        if (EngineScore.IsMate(redScore))
        {
            int mate = Math.Abs(EngineScore.MateInMoves(redScore));
            string who = redScore > 0 ? "红方" : "黑方";
            return (who + "有杀", $"{who} {mate} 步杀", redScore > 0 ? Theme.Red : Theme.Text);
        }

        int value = Math.Abs(redScore);
        string side = redScore > 0 ? "红方" : "黑方";
        // Bands are on the absolute score; for example 150 gives "占优" for the leading side.
        string eval = value switch
        {
            < 30 => "双方均势",
            < 120 => side + "稍优",
            < 350 => side + "占优",
            < 800 => side + "大优",
            _ => side + "胜势",
        };
        Color color = value < 30 ? Theme.TextMuted : (redScore > 0 ? Theme.Red : Theme.Text);
        // The score is shown in pawns with a sign: 150 gives "+1.50", -5 gives "-0.05", 0 gives
        // "0.00".
        return (eval, (redScore / 100.0).ToString("+0.00;-0.00;0.00"), color);
    }

    /// <summary>
    /// Converts up to max moves, stopping at the first move that is not legal in the position
    /// reached.
    /// </summary>
    private static List<string> PvToChinese(Position root, int[] pv, int max)
    {
        Position pos = root.Clone();
        List<string> list = new();
        foreach (int move in pv.Take(max))
        {
            if (!pos.IsLegal(move))
            {
                break;
            }

            list.Add(Notation.ToChinese(pos, move));
            pos.MakeMove(move);
        }

        return list;
    }

    /// <summary>
    /// For example, 1_500_000 gives "1.5M", 12_345 gives "12K" and 999 gives "999".
    /// </summary>
    private static string FormatNodes(long n)
    {
        if (n >= 1_000_000)
        {
            return $"{n / 1_000_000.0:0.0}M";
        }

        if (n >= 1000)
        {
            return $"{n / 1000.0:0}K";
        }

        return n.ToString();
    }

    /// <summary>悔棋：人机对战中轮到自己时，连同电脑刚走的那一着一起撤回。</summary>
    private void Undo()
    {
        // In a network game undo is only a request to the opponent.
        if (_net != null)
        {
            NetRequestUndo();
            return;
        }

        StopReplay();
        if (GameFinished)
        {
            Info("对局已经结束，不能悔棋。");
            return;
        }

        if (_game.Current.Parent == null)
        {
            return;
        }

        // With exactly one computer side and the human to move, both the computer's reply and the
        // human's move are taken back; other modes take back one move.
        bool undoPair = !IsComputerTurn && (_computerRed || _computerBlack) && !(_computerRed && _computerBlack);
        int steps = undoPair ? 2 : 1;
        CancelSearch();
        // The loop stops at the root. A move at the tip is deleted, while a move with children is
        // only stepped back from, so later variations are kept.
        for (int i = 0; i < steps && _game.Current.Parent != null; i++)
        {
            if (_game.Current.Children.Count == 0)
            {
                _game.DeleteCurrent();
            }
            else
            {
                _game.Back();
            }
        }

        // The result is cleared, and AfterChange runs with allowComputer false so the computer
        // does not move again at once.
        _game.Headers.Remove("Result");
        _moveElapsed = 0;
        ResetReplyPickAfterUndo();
        AfterChange(false, false);
    }

    /// <summary>请求开始新对局。</summary>
    public event Action? NewGameRequested;

    private void NewGameClicked()
    {
        if (RejectInNetGame("网络对弈中请在对局结束后点聊天区的“再来一局”。"))
        {
            return;
        }

        NewGameRequested?.Invoke();
    }

    private void FlipBoard()
    {
        _board.Flipped = !_board.Flipped;
    }

    /// <summary>
    /// AfterChange runs only if the step actually moved the current node.
    /// </summary>
    private void Navigate(Func<Game, bool> step)
    {
        StopReplay();
        MoveNode before = _game.Current;
        step(_game);
        if (!ReferenceEquals(_game.Current, before))
        {
            AfterChange(false, false);
        }
    }

    private void ToggleReplay()
    {
        // Stopping replay restarts the engine without letting the computer move.
        if (_replayTimer.Enabled)
        {
            StopReplay();
            ScheduleEngine(false);
            UpdateStatus();
            return;
        }

        if (!_game.HasMoves)
        {
            return;
        }

        CancelSearch();
        // At the end of a line, replay starts again from the beginning.
        if (_game.Current.Children.Count == 0)
        {
            _game.ToStart();
            AfterChange(false, false);
        }

        _replayTimer.Start();
        _replayButton.Glyph = "\uE769";
        _replayButton.Text = "暂停";
        UpdateStatus();
    }
}
