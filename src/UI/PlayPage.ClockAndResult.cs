/*
 * Runs a two-sided game clock from a stopwatch: each tick charges the elapsed milliseconds to the
 * side whose clock is running, taking main time first and then byoyomi, and ends the game when
 * main time, byoyomi or the per-move limit runs out. Timeouts, resignations, agreed draws and
 * computer resignations all end through ForceEnd, which writes the Result header and game-over
 * text, stops the search and refreshes the UI. AnnounceGameOver then feeds LossMemory, may queue a
 * level-up and plays the result screen. OnMovePlayed settles the clock after each move and picks
 * animation, sound and speech by mate, check or capture.
 */
using Chess.Core;
using Chess.Data;
using Chess.Engine;
using System.Text.Json.Nodes;

namespace Chess.UI;
internal sealed partial class PlayPage
{
    // ---------------- 计时 ----------------

    private void ClockTick()
    {
        // The delta is measured since the previous tick. _lastTick advances even while the clock
        // is stopped, so time spent paused or reviewing is dropped and never charged later.
        long now = _clockWatch.ElapsedMilliseconds;
        long delta = now - _lastTick;
        _lastTick = now;
        if (ClockRunning)
        {
            int side = ClockSide;
            Charge(side, delta);
            if (TimerOn)
            {
                // Integer division groups the last ten seconds by whole second: 9,500 ms and 9,001
                // ms both give 9, so the tick sounds once per second. OnClockMove resets
                // _lastWarnSecond to -1 so the next move warns again.
                long left = TimeLeftForMove(side);
                // 最后 10 秒，每整秒响一下
                if (left <= 10000 && _settings.PlaySounds)
                {
                    int sec = (int)(left / 1000);
                    if (sec != _lastWarnSecond)
                    {
                        _lastWarnSecond = sec;
                        SoundFx.Play(Sfx.Tick);
                    }
                }
                // Main time at or below zero ends the game only when byoyomi is off. With byoyomi
                // on, the byoyomi check on the next line takes over. Each expiry returns at once,
                // so at most one reason is reported per tick.
                if (_remaining[side] <= 0 && ByoyomiSeconds == 0) { ClockExpired(side, "局时用完"); return; }
                if (InByoyomi(side) && _byoElapsed >= ByoyomiSeconds * 1000L) { ClockExpired(side, "读秒超时"); return; }
                if (MoveSeconds > 0 && _moveElapsed >= MoveSeconds * 1000L) { ClockExpired(side, "单步超时"); return; }
            }
        }
        UpdateClockBar();
    }

    // 把一段已流逝的时间记到这一方头上（局时、总用时、本步用时）
    private void Charge(int side, long delta)
    {
        // A zero or negative delta changes nothing. long.MaxValue in _remaining marks unlimited
        // main time: only used time and this move's time grow.
        if (delta <= 0) return;
        if (_remaining[side] != long.MaxValue)
        {
            if (ByoyomiSeconds > 0)
            {
                // Main time is used up first and the rest spills into byoyomi. Example: 300 ms
                // left and a delta of 1,000 gives fromMain 300, leaves remaining at 0 and adds 700
                // to _byoElapsed. Math.Max keeps an already negative remainder from giving a
                // negative share.
                long fromMain = Math.Min(delta, Math.Max(0, _remaining[side]));
                _remaining[side] -= fromMain;
                _byoElapsed += delta - fromMain;
            }
            else
            {
                // Without byoyomi, remaining may go below zero. ClockTick reads any value at or
                // below zero as expired.
                _remaining[side] -= delta;
            }
        }
        _used[side] += delta;
        _moveElapsed += delta;
    }

    /// <summary>落子后：先把上一步的时间记完，再换方计时，把本步用时清零。</summary>
    private void OnClockMove(int mover)
    {
        // The mover is charged up to this instant before the clocks switch, so the part since the
        // last tick still counts. Think time is recorded against the node just played, and only
        // after that are the per-move counters zeroed; reversing these steps would record zero.
        long now = _clockWatch.ElapsedMilliseconds;
        if (ClockRunningFor(mover)) Charge(mover, now - _lastTick);
        if (_clockStarted) RecordThinkTime(_game.Current, _moveElapsed);
        _lastTick = now;
        _moveElapsed = _byoElapsed = 0;
        _lastWarnSecond = -1;
    }

    /// <summary>局时、读秒、步时任何一种用完都算超时。联机时只由自己那边喊。</summary>
    private void ClockExpired(int side, string reason)
    {
        // Spectators never declare a timeout. A player declares only their own, sends it to the
        // peer as a "timeout" message and then applies it locally.
        if (_net is not null)
        {
            if (_net.Watching || side != _net.LocalSide) return;
            NetSend(new JsonObject { ["t"] = "timeout", ["reason"] = reason });
        }
        Timeout(side, reason);
    }

    private void Timeout(int side, string reason)
    {
        // Side 0 losing gives "0-1" and side 1 losing gives "1-0". AnnounceGameOver reads "1-0" as
        // a red win.
        string who = Core.Piece.SideName(side), other = Core.Piece.SideName(side ^ 1);
        ForceEnd(side == 0 ? "0-1" : "1-0", $"{who}{reason}，判负，{other}胜", who + reason, "超时！", who + "超时");
    }

    /// <summary>强制结束对局（认输、超时、电脑和棋）。subtitle 显示在结果画面上。</summary>
    private void ForceEnd(string result, string text, string subtitle, string? banner = null, string? voice = null)
    {
        // When no voice is given, a draw says the draw word and anything else says the subtitle.
        // An empty string, as ComputerResign passes, keeps the ending silent.
        voice ??= result == "1/2-1/2" ? "和棋" : subtitle;
        if (voice.Length > 0) Say(voice);
        StopReplay();
        // In a network game _netFinished stops the clock bar from showing a running side once the
        // game has ended.
        if (_net is not null) { GoLive(); _netFinished = true; }

        // The Result header and _gameOver must be set before AnnounceGameOver runs. It returns
        // early when _gameOver is null, and LearnFromResult and LevelUpAfterLoss both read the
        // header.
        _forcedEndNode = _game.Current;
        _forcedEndResult = result;
        _forcedEndText = text;
        _game.Headers["Result"] = result;
        _gameOver = text;
        CancelSearch();
        _board.HintMove = 0;
        ResetAiPanel();
        UpdateStatus();
        UpdateInfo();
        UpdateClockBar();
        if (banner != null && _settings.EffectsMode > 0)
            _board.ShowBanner(banner, Color.FromArgb(255, 220, 120));
        AnnounceGameOver(subtitle);
        UpdateNetUi();
    }

    /// <summary>
    /// Network resignation goes through its own confirm-and-send path, and only while
    /// NetCheckPlaying allows it.
    /// </summary>
    private void Resign()
    {
        if (_net is not null)
        {
            if (NetCheckPlaying() && Confirm("确定认输吗？", "认输", "认输")) NetResign();
            return;
        }
        if (_gameOver is not null) { Info("对局已经结束。"); return; }
        if (_computerRed && _computerBlack) { Info("电脑自战时不能认输。"); return; }
        // The resigning side is the human one: black (1) when the computer plays red, red (0) when
        // it plays black. With two humans it is the side to move.
        int side = _computerRed ? 1 : _computerBlack ? 0 : _game.Position.Side;
        string who = Core.Piece.SideName(side), other = Core.Piece.SideName(side ^ 1);
        if (!Confirm($"确定{who}认输吗？", "认输", "认输")) return;
        ForceEnd(side == 0 ? "0-1" : "1-0", $"{who}认输，{other}胜", who + "认输", null, null);
    }

    private async void OfferDraw()
    {
        if (_net is not null) { NetOfferDraw(); return; }
        if (_gameOver is not null) { Info("对局已经结束。"); return; }
        if (_computerRed && _computerBlack) { Info("电脑自战时不能提和。"); return; }

        // 两个人坐一台机器：对方就在旁边，点个按钮确认即可
        if (!_computerRed && !_computerBlack)
        {
            // With two humans at one machine, the side to move offers the draw. The dialog answers
            // "no" by default and closes itself after DrawAnswerSeconds.
            int mover = _game.Position.Side;
            string who = Core.Piece.SideName(mover), other = Core.Piece.SideName(mover ^ 1);
            Say(who + "提和");
            if (PaperBox.Ask(FindForm(), "提和", $"{who}提议和棋，{other}同意吗？\n\n{DrawAnswerSeconds} 秒内不答复算拒绝。",
                             "同意和棋", "继续下棋", false, DrawAnswerSeconds))
            {
                ForceEnd("1/2-1/2", "双方同意和棋", "双方同意和棋");
            }
            return;
        }

        // 对电脑提和：先看看它觉得局势怎样；占优时婉拒，否则同意
        int computer = !_computerRed ? 1 : 0;
        // The computer side is black (1) unless the computer plays black, and EvaluateFor returns
        // the score from that side's view. The game may have ended while awaiting, so a finished
        // game drops the offer.
        int? score = await EvaluateFor(computer);
        if (score is null || _gameOver is not null) return;

        // When manners are active, HumanManners decides and supplies a remark. The remark is
        // written into the AI panel after ForceEnd, because ForceEnd's ResetAiPanel clears it.
        // EvaluateFor cancelled any running search, so a refusal reschedules the engine.
        if (MannersActive)
        {
            var (agree, remark) = Manners.ConsiderDraw(_game.Position, _game.Current.Ply, score.Value);
            if (agree)
            {
                ForceEnd("1/2-1/2", "电脑同意和棋，和棋", "双方同意和棋", null, "电脑同意和棋");
                _ai.Suggestion = _gameOver + "\n电脑：“" + remark + "”";
                _ai.Invalidate();
            }
            else
            {
                Say("电脑拒绝和棋");
                Info("电脑拒绝和棋：“" + remark + "”");
                ScheduleEngine(true);
            }
            return;
        }

        // 同一局里 30 步之内再次提和，算作连续提和
        _playerDrawOffers = ReferenceEquals(_drawOfferGame, _game) && _game.Current.Ply - _lastDrawOfferPly <= 30
                          ? _playerDrawOffers + 1 : 1;
        // The count grows while offers stay in the same game object within 30 plies of the last
        // one. Example: offers at plies 40 and 60 give a count of 2, but a next offer at ply 100
        // is 40 plies later and resets it to 1.
        _drawOfferGame = _game;
        _lastDrawOfferPly = _game.Current.Ply;

        // The computer accepts when its own score is 30 or less. Otherwise it accepts only if
        // InsistedEnough judges the repeated offers, the score and the 30 threshold enough.
        if (score <= 30 || Engine.HumanManners.InsistedEnough(_playerDrawOffers, score.Value, 30))
        {
            ForceEnd("1/2-1/2", "电脑同意和棋，和棋", "双方同意和棋", null, "电脑同意和棋");
        }
        else
        {
            Say("电脑拒绝和棋");
            // DescribeScore takes a red-view score, so the computer's score is negated when it
            // plays black. Side names are stripped so the text reads as the computer about itself.
            // The score is shown divided by 100 with a sign, so 145 becomes "+1.45".
            Info($"电脑拒绝和棋：它认为自己{DescribeScore(computer == 0 ? score.Value : -score.Value).EvalText.Replace("红方", "").Replace("黑方", "")}（评分 {score.Value / 100.0:+0.00;-0.00}）。");
            ScheduleEngine(true);
        }
    }

    // 按当前棋力取用；棋力变了就重建
    private HumanManners Manners => _manners is { Level: var l } m && l == _settings.AiLevel
        ? m : _manners = new HumanManners(_settings.AiLevel, null);

    /// <summary>
    /// Manners apply only to a local game between one human and one computer outside view mode, at
    /// a level with positive HumanTemperature, and not to a game whose Library header ends with
    /// "试下".
    /// </summary>
    private bool MannersActive => _settings.HumanManners && _net is null && !_viewMode && _computerRed != _computerBlack
        && AppSettings.Levels[_settings.AiLevel].HumanTemperature > 0
        && !(_game.Headers.TryGetValue("Library", out var lib) && lib.EndsWith("试下"));

    /// <summary>先评估局面，再由 HumanManners 决定电脑要不要有所表示。</summary>
    private async Task<(HumanManners.Act, string)> JudgeManners(IChessEngine engine, Position root,
                                                               MoveNode node, CancellationToken token)
    {
        // A failed or cancelled evaluation maps to Act.None with an empty remark, so nothing is
        // said.
        int? score = await FullEval(engine, root, node, token);
        return score is null ? (HumanManners.Act.None, "") : Manners.Decide(root, node.Ply, score.Value, _mannersRng);
    }

    /// <summary>短时搜索一次：按红方视角记入评分表和曲线，返回走子方视角的评分；取消或出错时为 null。</summary>
    private async Task<int?> FullEval(IChessEngine engine, Position root, MoveNode node, CancellationToken token)
    {
        try
        {
            // Storing the task in _task lets EvaluateFor await this search before starting its
            // own.
            var task = engine.SearchAsync(root, new SearchLimits(0, 300, 0, false), token);
            _task = task;
            var result = await task;
            // A cancelled token or a result with no best move is treated as no evaluation.
            if (token.IsCancellationRequested || result.BestMove == 0) return null;
            // The evaluation table and curve keep red's view. The caller gets the side-to-move
            // view returned by the engine.
            int redScore = root.Side == 0 ? result.Score : -result.Score;
            _fullEvals[node] = redScore;
            // A curve point is replaced only by a result of equal or greater depth, so a shallow
            // re-search never overwrites a deeper one.
            if (!_curve.TryGetValue(node, out var old) || result.Depth >= old.Depth)
            {
                _curve[node] = (redScore, result.Depth);
                UpdateCurve();
            }
            return result.Score;
        }
        catch (Exception) { return null; }
    }

    private bool SelfPlayDrawActive => _computerRed && _computerBlack && _net is null && !_viewMode;

    /// <summary>电脑自战时判断是否该和棋：先评估当前局面，再看评分走势与重复局面。</summary>
    private async Task<string?> JudgeSelfPlayDraw(IChessEngine engine, Position root,
                                                  MoveNode node, CancellationToken token)
    {
        // Positions before ply 8 are never judged.
        if (node.Ply < 8) return null;
        int? scoreAfter = await FullEval(engine, root, node, token);
        if (scoreAfter is null) return null;                  // 盘面过不了、或已被取消
        var scores = new List<int>();
        // This walks up from the current node and stops at the first ancestor with no full
        // evaluation. Reversing puts the scores oldest first. Example: evaluations at plies 10 to
        // 12 but none at ply 9 give a list of three.
        for (var n = node; n != null && _fullEvals.TryGetValue(n, out int s); n = n.Parent) scores.Add(s);
        scores.Reverse();
        bool repeated = root.CheckRepetition(1, out _) == RepetitionVerdict.Draw;
        return SelfPlayDraw.Judge(scores, node.Ply, root.HalfmoveClock, repeated);
    }

    /// <summary>电脑认输：和「认输」同一出口，只是不显示横幅、不念旁白。</summary>
    private void ComputerResign(string remark)
    {
        // The computer resigns on its own turn, so the side to move is the loser.
        int side = _game.Position.Side;
        string who = Core.Piece.SideName(side), other = Core.Piece.SideName(side ^ 1);
        ForceEnd(side == 0 ? "0-1" : "1-0", who + "（电脑）认输，" + other + "胜",
                 "电脑认输：“" + remark + "”", null, "");
        _ai.Suggestion = _gameOver + "\n电脑：“" + remark + "”";   // ForceEnd 里的 ResetAiPanel 已经清过框，这里补上台词
        _ai.Invalidate();
    }

    /// <summary>电脑提和：问对方是否同意，同意就以和棋结束。</summary>
    private void ComputerOffersDraw(string remark, MoveNode node)
    {
        // The offer is dropped if the game has ended, the position has moved on, manners are off
        // or the computer is to move. AnswerDrawForTest, when set, replaces the dialog.
        if (_gameOver is not null || !ReferenceEquals(_game.Current, node)) return;
        if (!MannersActive || IsComputerTurn) return;
        Say("电脑提和");
        bool agree = AnswerDrawForTest is { } ask ? ask(remark)
                   : PaperBox.Ask(FindForm(), "电脑提和", $"电脑提议和棋：“{remark}”\n\n同意和棋吗？{DrawAnswerSeconds} 秒内不答复算拒绝。",
                                  "同意和棋", "继续下棋", false, DrawAnswerSeconds);
        // 对话框开着时局面可能已经变了
        if (agree && _gameOver is null && ReferenceEquals(_game.Current, node))
            ForceEnd("1/2-1/2", "电脑提和，双方同意和棋", "双方同意和棋");
    }

    // 让引擎评估当前局面，返回对 side 一方的评分
    private async Task<int?> EvaluateFor(int side)
    {
        // Replay is stopped and any search cancelled. The previous task is awaited, with its
        // exceptions ignored, so this search starts only after that one finishes.
        StopReplay();
        CancelSearch();
        if (_task is not null) { try { await _task; } catch { } }

        IChessEngine engine = await _engines.EnsureAsync();
        // The search runs on a clone, so moves played meanwhile cannot change the position being
        // evaluated. It uses no cancellation token and always runs to its limit.
        Position root = _game.Position.Clone();
        Cursor = Cursors.WaitCursor;
        try
        {
            var task = engine.SearchAsync(root, new SearchLimits(0, ReviewMsBuiltin, 0, true), CancellationToken.None);
            _task = task;
            var result = await task;
            return root.Side == side ? result.Score : -result.Score;
        }
        catch (Exception ex) { Info("引擎出错：" + ex.Message); return null; }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// long.MaxValue shows as unlimited, and negative times clamp to zero. Example: 3,725,000 ms
    /// gives "1:02:05" and 95,000 ms gives "01:35".
    /// </summary>
    private static string FormatClock(long ms)
    {
        if (ms == long.MaxValue) return "不限";
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss")
                                 : t.ToString(@"mm\:ss");
    }

    /// <summary>自己的昵称；没设时叫「你」。</summary>
    private string MyName => _settings.NetName.Trim() is { Length: > 0 } s ? s : "你";

    private void UpdateClockBar()
    {
        int active = ClockSide;
        bool versus = _net is null && _computerRed != _computerBlack;
        for (int i = 0; i < 2; i++)
        {
            // Only the active side counts as running, and only after the clock has started and
            // before the game has finished, which network games track through _netFinished.
            bool running = i == active && _clockStarted && (_net is not null ? !_netFinished : _gameOver is null);
            bool computer = _net is null && IsComputerSide(i);
            // Network games use the watched or connected player names. Locally a computer side
            // reads "电脑", and the human facing a computer gets MyName.
            _clockBar.Tag[i] = _net is not null
                ? (_net.Watching ? (i == 0 ? WatchRedName : WatchBlackName)
                                 : (i == _net.LocalSide ? _net.LocalName : _net.RemoteName))
                : computer ? "电脑" : versus ? MyName : "";
            bool noLimit = _remaining[i] == long.MaxValue;
            bool byo = InByoyomi(i);
            // Unlimited time shows time used. In byoyomi the running side shows the period minus
            // elapsed byoyomi: 30 s with 12,400 ms elapsed leaves 17,600 ms, shown as "00:17". The
            // waiting side shows the full period.
            _clockBar.MainText[i] = noLimit ? FormatClock(_used[i])
                                            : byo ? FormatClock(ByoyomiSeconds * 1000L - (running ? _byoElapsed : 0))
                                            : FormatClock(_remaining[i]);
            _clockBar.MainCaption[i] = noLimit ? "已用" : byo ? "读秒" : "剩余";
            // The main readout warns in byoyomi or with one minute or less of main time left.
            _clockBar.MainWarning[i] = !noLimit && (byo || _remaining[i] <= 60_000);
            string setting = !TimerOn ? "不计时 · 只记用时"
                : GameMinutes > 0 ? "局时 " + FormatClock(GameMinutes * 60_000L) : "局时不限";
            if (ByoyomiSeconds > 0 && GameMinutes > 0) setting += $" · 读秒 {ByoyomiSeconds} 秒";
            _clockBar.InfoText[i] = noLimit ? setting : setting + " · 已用 " + FormatClock(_used[i]);
            long moveMs = running ? _moveElapsed : 0;
            string capText = TimerOn && MoveSeconds > 0 ? " / 步时 " + FormatClock(MoveSeconds * 1000L) : "";
            _clockBar.SubText[i] = computer && running && _searching && _purpose == SearchPurpose.ComputerMove
                ? $"电脑思考中 {moveMs / 1000.0:0.0} 秒" + capText
                : "本步 " + FormatClock(moveMs) + capText;
            // -1 means no per-move limit to draw. Example: 15 s into a 60 s step gives 0.25.
            _clockBar.StepFraction[i] = TimerOn && MoveSeconds > 0 ? moveMs / (MoveSeconds * 1000f) : -1;
            _clockBar.Warning[i] = TimerOn && running && TimeLeftForMove(i) <= 10_000;
        }
        _clockBar.Active = ClockRunning ? active : -1;
        bool idle = AwaitingStart || (_net?.Watching == true && !_clockStarted && !_netFinished);
        // The note follows a fixed priority: network state first, then game over, waiting to
        // start, paused, and reviewing an earlier move (the current node has children).
        _clockBar.Note = _net is not null
            ? (_netFinished ? "对局已结束" : !_netConnected ? "连接已断开，计时停止"
               : idle ? (_net.Watching ? "等双方开始" : _netLocalReady ? "等对方点开始" : "点“开始对局”")
               : "网络对弈 · 计时不能暂停")
            : _gameOver is not null ? "对局已结束"
            : idle ? "点“开始对局”"
            : _clockPaused ? "已暂停 · 点击继续"
            : _game.Current.Children.Count > 0 ? "回看中，计时暂停"
            : "点击计时栏可暂停";
        _clockBar.NoteAccent = _clockBar.Note == "对局已结束" ? PaperTheme.Seal
            : idle ? Color.FromArgb(30, 120, 70) : Color.Empty;
        _clockBar.Invalidate();
        NotifyStartState();
    }

    // ---------------- 视觉效果（棋步动画、吃子、将军闪屏、绝杀） ----------------

    private void OnMovePlayed()
    {
        // The position already has the move applied, so the side that moved is the opposite of the
        // side to move.
        var pos = _game.Position;
        int move = _game.Current.Move;
        int movedSide = pos.Side ^ 1;
        // The clock is settled first, so the mover is charged before any effects run.
        OnClockMove(movedSide);
        WarmReviewEngines();
        int effects = _settings.EffectsMode;
        bool play = _settings.PlaySounds, voice = _settings.PlayVoice;
        sbyte captured = pos.LastCaptured;

        _board.ClearEffects();

        if (effects > 0)
            _board.AnimateMove(Core.Mv.From(move), Core.Mv.To(move), pos[Core.Mv.To(move)],
                               captured, effects == 2);

        bool inCheck = pos.InCheck;
        // Mate counts only when the game is already marked over and the side to move has no legal
        // move. The branches then split into checkmate, no legal move without check, plain check
        // and a quiet move.
        bool mated = _gameOver is not null && !pos.HasLegalMove();
        int king = pos.KingSquare(pos.Side);

        string? verb = null;

        if (mated && inCheck)
        {
            string? mateName = MateNames.Recognize(pos);
            // Showing a mate name adds 1,600 ms to the effects. AnnounceGameOver adds the same
            // amount to its settle delay.
            int dur = 150;
            if (mateName != null && effects > 0)
            {
                _board.ShowMateName(mateName, MateNames.All.FirstOrDefault(info => info.Name == mateName)?.English ?? "", 150);
                dur += 1600;
            }
            if (effects == 2) _board.ShowCheckmate(king, dur);
            if (effects > 0) { _board.FlashKing(king, dur); _board.ShowBanner("绝杀！", Color.FromArgb(255, 205, 80), dur); }
            if (play) SoundFx.Play(effects == 2 ? Sfx.Checkmate : Sfx.Defeat);
            verb = mateName != null ? mateName + "，绝杀" : "绝杀";
        }
        else if (mated)
        {
            if (effects > 0) _board.ShowBanner("困毙，判负", Color.FromArgb(255, 220, 160), 150);
            if (play) SoundFx.Play(Sfx.GameOver);
            verb = "困毙";
        }
        else if (inCheck)
        {
            if (effects > 0) _board.FlashKing(king, 150);
            // When GaveCheckPliesAgo(3) reports true, the check gets an arrow from the first
            // checker and an alert sound; otherwise it gets a banner and the normal move or
            // capture sound.
            if (pos.GaveCheckPliesAgo(3))
            {
                if (effects > 0) { var checkers = pos.Checkers(movedSide); if (checkers.Count > 0) _board.ShowCheckArrow(checkers[0], king); }
                if (play) SoundFx.Play(Sfx.Alert);
                verb = "将军";
            }
            else
            {
                if (effects > 0) _board.ShowBanner("将军！", Color.FromArgb(255, 90, 70), 150);
                if (play) SoundFx.Play(captured == 0 ? Sfx.Move : Sfx.Capture);
                verb = "将军";
            }
        }
        else
        {
            if (captured != 0 && effects > 0) _board.ShowBanner("吃", Color.FromArgb(255, 220, 120), 150);
            if (play) SoundFx.Play(captured == 0 ? Sfx.Move : Sfx.Capture);
            if (captured != 0) verb = CaptureWords(captured);
        }

        // The move is read aloud first. The spoken verb is then queued after it through SpeakAfter
        // so the two do not overlap, or spoken directly when move reading is off.
        if (_settings.PlayMoveVoice)
            SoundFx.Speak(MoveWords(_game.Current.Notation), movedSide == 1);
        if (verb is not null && voice)
        {
            if (_settings.PlayMoveVoice) { SoundFx.SpeakAfter(verb); return; }
            SoundFx.Speak(verb);
        }
    }

    /// <summary>吃子的读屏词：「吃」加上被吃子的说法。</summary>
    internal static string CaptureWords(sbyte captured) => "吃" + Core.Piece.NotationName(captured).Replace('砲', '炮');

    /// <summary>把着法记谱转成朗读用的文字：砲读作炮，将换成同音的匠，数字换成汉字。</summary>
    internal static string MoveWords(string notation)
    {
        // Example: notation "马2进3" is read as "马二进三". Only the digits 1 to 9 are mapped.
        var chars = notation.Replace('砲', '炮').Replace('将', '匠').ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] is >= '1' and <= '9') chars[i] = "一二三四五六七八九"[chars[i] - '1'];
        return new string(chars);           // 1~9 换成一~九
    }

    /// <summary>
    /// Text is logged for tests even when voice is off.
    /// </summary>
    private void Say(string text)
    {
        SpokenForTest?.Add(text);
        if (_settings.PlayVoice) SoundFx.Speak(text);
    }

    /// <summary>测试截停读屏用；正常运行总是 null。</summary>
    internal List<string>? SpokenForTest { get; set; }

    // ---------------- 终局学习与升级 ----------------

    /// <summary>分出胜负后，把电脑一方走过的（局面, 着法）交给 LossMemory，并注明电脑是否输了。
    /// 只在人机对局、内置引擎下学，且一局只记一次。</summary>
    private void LearnFromResult()
    {
        // Learning happens once per end node, only in local games between one human and one
        // computer with the builtin engine, and only at a level with positive HumanTemperature.
        if (_net is not null || _computerRed == _computerBlack || ReferenceEquals(_learnedAt, _game.Current)) return;
        if (_engines.Current is not BuiltinEngine || AppSettings.Levels[_settings.AiLevel].HumanTemperature <= 0) return;
        int computer = _computerRed ? 0 : 1;
        string result = _game.Headers.TryGetValue("Result", out var r) ? r! : "*";
        // A draw or "*" leaves the result unknown, and nothing is learned.
        bool? computerLost = result == "1-0" ? computer == 1 : result == "0-1" ? computer == 0 : null;
        if (computerLost is not { } lost) return;
        _learnedAt = _game.Current;

        var path = new Stack<MoveNode>();
        // The stack is filled from the end node up to the root, so enumerating it replays the
        // moves root first from StartFen. Only positions where the computer was to move are
        // recorded, and the replay stops at the first move that fails.
        for (var n = _game.Current; n.Parent is not null; n = n.Parent) path.Push(n);
        var p = new Position(_game.StartFen);
        var pairs = new List<(ulong Hash, int Move)>();
        foreach (var n in path)
        {
            if (p.Side == computer) pairs.Add((p.Hash, n.Move));
            if (!p.MakeMove(n.Move)) break;
        }
        LossMemory.Learn(pairs, lost);
    }

    /// <summary>电脑输了棋、且"赢棋后升一级"开着、棋力没封顶：把一级记成下一局待用，返回预告词。</summary>
    private string? LevelUpAfterLoss()
    {
        // The level rises only after the computer loses a local game against a human outside view
        // mode, not in a game whose Library header ends in "试下", and at most once per end node.
        int level = _settings.AiLevel;
        if (!_settings.AutoLevelUp || _net is not null || _viewMode || _computerRed == _computerBlack
            || ReferenceEquals(_leveledAt, _game.Current)) return null;
        if (_game.Headers.TryGetValue("Library", out var lib) && lib.EndsWith("试下")) return null;
        int computer = _computerRed ? 0 : 1;
        string result = _game.Headers.TryGetValue("Result", out var r) ? r! : "*";
        // Only the computer's loss qualifies, and the top level cannot rise further.
        if (result != (computer == 0 ? "0-1" : "1-0") || level >= AppSettings.Levels.Length - 1) return null;
        _leveledAt = _game.Current;
        _pendingLevelUp = (level, level + 1);
        var next = AppSettings.Levels[level + 1];
        // The announcement uses the next level's Realm when it has one, otherwise its Name.
        return "下一局电脑棋力升到「" + (next.Realm.Length > 0 ? next.Realm : next.Name) + "」";
    }

    /// <summary>让待升的一级生效；期间棋力若已被改过就作废。</summary>
    public void ApplyPendingLevelUp()
    {
        // The pending level-up is used once. It is discarded if the level was changed away from
        // the level it was queued at.
        if (_pendingLevelUp is not (int from, int to)) return;
        _pendingLevelUp = null;
        if (_settings.AiLevel != from) return;
        _settings.AiLevel = to; SyncAiControls(); SettingsEdited?.Invoke();
    }

    /// <summary>
    /// Order matters here: learning runs first, then any level-up notice is added to both the
    /// subtitle and the announcement text.
    /// </summary>
    private void AnnounceGameOver(string? subtitle = null)
    {
        if (_gameOver is null) return;
        LearnFromResult();
        string announce = _gameOver;
        if (LevelUpAfterLoss() is { } up) { subtitle = (subtitle ?? announce) + "；" + up; announce += "\n\n" + up + "。"; }
        // With effects off, the result goes to a dialog posted with BeginInvoke, so it opens after
        // the current handler returns. The game report follows it with no delay.
        if (_settings.EffectsMode == 0)
        {
            if (_settings.PlaySounds) SoundFx.Play(Sfx.GameOver);
            BeginInvoke(new Action(() => { PaperBox.Tell(FindForm(), "对局结束", announce, "知道了"); ShowGameReportLater(0); }));
            return;
        }
        string result = _game.Headers.TryGetValue("Result", out var gr) ? gr! : "*";
        // A draw gives relative -1, which the sound choice below treats as a defeat.
        int relative = result == "1-0" ? 0 : result == "0-1" ? 1 : -1;
        string tone = relative switch { 0 => "红方胜", 1 => "黑方胜", _ => "和棋" };
        // The settle delay lets move effects finish: 1,300 ms with no legal move, otherwise 500
        // ms. It grows by 1,600 ms when a mate name was shown.
        int settle = !_game.Position.HasLegalMove() ? 1300 : 500;
        if (_settings.EffectsMode > 0 && MateNames.Recognize(_game.Position) != null) settle += 1600;
        _board.ShowResult(tone, subtitle ?? announce, relative, settle);
        if (_settings.PlaySounds) PlayLater(relative >= 0 ? Sfx.Victory : Sfx.Defeat, settle);
        // The report waits 2,200 ms after settling so the result screen plays out first.
        ShowGameReportLater(settle + 2200);   // 等结果画面放完再弹出报告
    }

    private async void PlayLater(Sfx sfx, int delayMs)
    {
        await Task.Delay(delayMs);
        // The page may have been disposed during the delay, in which case nothing plays.
        if (!IsDisposed) SoundFx.Play(sfx);
    }

    private bool Confirm(string text, string title = "确认", string yes = "确定")
    {
        // Confirmation dialogs default to cancel and have no auto-close time.
        return PaperBox.Ask(FindForm(), title, text, yes, "取消", false, 0);
    }

    private void Info(string text) => PaperBox.Tell(FindForm(), "提示", text, "知道了");

    /// <summary>
    /// These members let tests drive the page and read its state without dialogs.
    /// </summary>
    internal void TogglePauseForTest() => TogglePause(true);
    internal void SetLevelForTest(int level) { _levelBox.SelectedIndex = level; }
    internal void TogglePreviewForTest() => TogglePreview();
    internal bool PreviewingForTest => _previewPos is not null;
    internal int?[] CurveForTest => _ai.Curve;
    internal int? StatusSideForTest => _status.SideToMove?.Invoke();
    internal bool StatusVisibleForTest => _status.Visible;
    internal bool ClockVisibleForTest => _clockBar.Visible;
    internal bool GameInfoVisibleForTest => _gameInfo.Visible;
    internal int? GameInfoSideForTest => _gameInfo.SideToMove?.Invoke();
    internal void SetNetBoardForTest(int index) => _netBoardBox.SelectedIndex = index;
    internal string MateNameForTest => _board.MateNameForTest;
    /// <summary>测试用：代替对话框回答提和或认输请求。</summary>
    internal Func<string, bool>? AnswerDrawForTest { get; set; }
    internal Func<string, bool>? AnswerResignForTest { get; set; }
    /// <summary>把当前节点直接切到指定节点。</summary>
    internal void GoToForTest(MoveNode node) { _game.GoTo(node); AfterChange(false, false); }
    internal int CurveCurrentForTest => _ai.CurveCurrent;
    internal void PreviewTryForTest(int move) => PreviewTry(move, true);
    internal void PreviewUndoForTest() => PreviewUndo();
    internal void PreviewDemoForTest() => PreviewDemo();
    internal int[] PreviewBestForTest => _previewBestPv;
    internal int PreviewMoveCountForTest => _previewMoves.Count;
    internal bool PreviewDemoRunningForTest => _previewTimer.Enabled;
    internal string AiSuggestionForTest => _ai.Suggestion;
    internal Position BoardPositionForTest => _board.Position;
    /// <summary>当前着是否带着一份足够深、有主变着法的搜索结果。</summary>
    internal bool HasDeepInfoForTest =>
        _lastShown is (_, var after, var info, _) && ReferenceEquals(after, _game.Current)
        && (info.Depth >= 6 || info.Depth == 0) && info.Pv.Length > 0;

    internal BoardStyle BoardStyleForTest => _board.Style;
    internal bool PausedForTest => Paused;
    internal long RemainingMsForTest(int side) => _remaining[side];
    /// <summary>
    /// Setting long.MaxValue makes that side's main time unlimited for Charge and the clock bar.
    /// </summary>
    internal void SetRemainingForTest(int side, long ms) => _remaining[side] = ms;
    /// <summary>测试用：不开设置窗，直接改设置。</summary>
    internal void SetByoyomiForTest(int seconds) => _settings.ByoyomiSeconds = seconds;
    internal void SetTimerOnForTest(bool on) => _settings.TimerOn = on;
    internal void SetNickForTest(string name) => _settings.NetName = name;
    internal string ClockNoteForTest => _clockBar.Note;
    internal string StatusTextForTest => _status.Text;
    internal void SetProfileForTest(int years, string sect, string art)
    { _settings.ChessYears = years; _settings.Sect = sect; _settings.MainArt = art; }
    internal bool ClockPausedForTest => _clockPaused;
    internal string ClockCaptionForTest(int side) => _clockBar.MainCaption[side];
    internal string? GameOverTextForTest => _gameOver;
    internal bool NoThinkDelayForTest { get; set; }
    internal long UsedMsForTest(int side) => _used[side];
    internal string[] ClockMainForTest => _clockBar.MainText;
    internal string[] ClockTagForTest => _clockBar.Tag;
    internal string PauseButtonText => _pauseButton.Text;
    internal bool UndoEnabledForTest => _undoButton.Enabled;
    internal void OfferDrawForTest() => OfferDraw();
    internal void ResignForTest() => Resign();
    internal int LevelBoxIndexForTest => _levelBox.SelectedIndex;
    internal string RequestNoTextForTest => _requestNo.Text;
}
