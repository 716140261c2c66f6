/*
 * Reviews a finished game move by move and runs the network lobby where two players agree on
 * sides, start position and clock before a networked game begins. For the report, the main line
 * from the root to its last move is collected into _reportNodes and a review is started;
 * UpdateGameReport then rebuilds each side's card from _reviewEval and _grades as results arrive.
 * For the lobby, ShowLobbyWaiting enters the Waiting phase and EnterLobby moves to Talking and
 * sends a hello. Incoming messages pass through OnLobbyMessage to HandleLobbyMessage, and the host
 * and guest trade "setup" and "setup_reply" offers held in _lobbyOffer. StartFromLobby clears the
 * lobby state and hands the same session to StartNetGame.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Chess.Core;
using Chess.Data;
using Chess.Engine;
using Chess.Net;

namespace Chess.UI;

/// 棋局点评：整盘棋逐步复算，按评级给出报告；以及网络对弈的大厅：
/// 建房、进房、对话、商定先后手与计时后开局。
internal sealed partial class PlayPage
{
    /// <summary>
    /// Search and review are cancelled before the review pool is torn down under a lock on the pool
    /// itself, so no running review is still using it; then both lobby and game sessions and all
    /// timers are released.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CancelSearch();
            CancelReview();
            lock (_reviewPool) DisposeReviewPool("");
            _net?.Session.Dispose();
            _lobby?.Session.Dispose();
            _replayTimer.Dispose();
            _clockTimer.Dispose();
            _requestTimer?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Think times belong to one Game instance: when _game has been replaced, the old entries are
    /// cleared first. Non-positive times are not stored, so later lookups fall back to 0.
    /// </summary>
    private void RecordThinkTime(MoveNode node, long ms)
    {
        if (!ReferenceEquals(_thinkGame, _game))
        {
            _thinkGame = _game;
            _thinkMs.Clear();
        }
        if (ms > 0) _thinkMs[node] = ms;
    }

    /// <summary>
    /// Side 0 is red and 1 is black. A player in a network game gets only their own side. Against
    /// exactly one computer side, the human side is reported: if the computer plays red the card is
    /// for black (1), otherwise red (0). Spectators, two humans or two computers get both.
    /// </summary>
    private List<int> ReportSides()
    {
        if (_net != null && !_net.Watching) return new List<int> { _net.LocalSide };
        if (_net == null && _computerRed != _computerBlack)
            return new List<int> { _computerRed ? 1 : 0 };
        return new List<int> { 0, 1 };
    }

    /// 终局后先开始复算；等 delayMs 之后若仍停在这一局的终局，再弹出棋局点评。
    private async void ShowGameReportLater(int delayMs)
    {
        // No report when reports are off, in view mode, in computer-versus-computer play or while
        // watching a network game.
        if (!_settings.GameReport || _viewMode ||
            (_net == null && _computerRed && _computerBlack) || (_net?.Watching ?? false)) return;
        var game = _game;
        var end = _game.Current;
        // Each end node is reported once, and games shorter than ReportMinPlies are skipped.
        if (ReferenceEquals(_reportShownAt, end) || end.Ply < ReportMinPlies) return;
        // The root is included so the first move has a "before" evaluation; BuildReportCard reads
        // the parent's evaluation of every move.
        var plies = new List<MoveNode> { _game.Root };
        plies.AddRange(PathTo(end));
        // The review starts at once, so it runs during the delay.
        StartReview(plies, true);
        if (delayMs > 0) await Task.Delay(delayMs);
        // While awaiting, the form may be disposed, a new game started or the user may have
        // stepped away; the report shows only if the same game is still over at the same end node
        // and was not already shown.
        if (IsDisposed || !ReferenceEquals(game, _game) || !ReferenceEquals(_game.Current, end)
            || _gameOver == null || ReferenceEquals(_reportShownAt, end)) return;
        _reportShownAt = end;
        ShowGameReport();
    }

    private void ShowGameReport()
    {
        if (ReviewBlockedByNet)
        {
            Info("网络对弈对局结束后才有棋局点评（对局中不用 AI，以示公平）。");
            return;
        }
        var end = _game.Current;
        while (end.Children.Count > 0) end = end.Children[0];
        // A node without a parent is the root, meaning no move has been played.
        if (end.Parent == null) { Info("还没有着法，没有可点评的。"); return; }

        if (_previewPos != null) EndPreview(false);

        // Only one report window is kept; any earlier one is closed.
        _reportDialog?.Close();
        _reportGame = _game;
        _reportNodes = new List<MoveNode> { _game.Root };
        _reportNodes.AddRange(PathTo(end));

        var dlg = new GameReportDialog(ReportSides());
        dlg.JumpRequested += JumpBeforeMove;
        dlg.DetailRequested += side => ShowBlunders(side);
        // The field is cleared only if it still points at this dialog, so a late close of an old
        // dialog cannot drop a newer one.
        dlg.FormClosed += (_, _) => { if (ReferenceEquals(_reportDialog, dlg)) _reportDialog = null; };
        _reportDialog = dlg;
        // Cards are filled from whatever evaluations already exist, and the review then completes
        // the rest.
        UpdateGameReport();
        dlg.Show(FindForm());
        StartReview(_reportNodes, true);
    }

    /// 把评级和复算进度推进报告窗。
    private void UpdateGameReport()
    {
        var dlg = _reportDialog;
        if (dlg == null) return;
        // The nodes belong to another game once _game is replaced, so the dialog is closed rather
        // than updated.
        if (!ReferenceEquals(_reportGame, _game)) { dlg.Close(); return; }

        // Counts evaluated positions; with the root plus 40 moves and 30 evaluated, the status
        // reads "30 / 41".
        int done = _reportNodes.Count(n => _reviewEval.ContainsKey(n));
        // While incomplete: progress if reviewing, the error text if _reviewEngine holds one,
        // otherwise how many positions remain. When complete, the engine name is shown as the
        // grading source.
        string status = done < _reportNodes.Count
            ? (Reviewing ? $"正在用 {_reviewEngine} 逐步复算：{done} / {_reportNodes.Count} ……"
                : _reviewEngine.StartsWith("分析出错") ? _reviewEngine
                : $"还有 {_reportNodes.Count - done} 个局面没算")
            : $"评级：{_reviewEngine} 逐步复算，和着法记录里的“官 / 优 / 良 / 中 / 差”一致";
        var cards = new Dictionary<int, ReportCard>();
        // BuildReportCard returns null for a side whose data is not complete yet, and that null is
        // passed on as is.
        foreach (var side in ReportSides()) cards[side] = BuildReportCard(side);
        dlg.SetCards(cards, status);
    }

    private ReportCard BuildReportCard(int side)
    {
        bool red = side == 0;
        // Scores are multiplied by +1 for red and -1 for black, so both cards read from the
        // reporting side's view.
        int mover = red ? 1 : -1;
        // Skipping the root (ply 0), red owns the odd plies (1, 3, …) and black the even ones.
        var plies = _reportNodes.Skip(1).Where(n => n.Ply % 2 == (red ? 1 : 0)).ToList();
        var reportMoves = new List<ReportMove>();
        foreach (var node in plies)
        {
            // If any move of this side lacks a grade or either evaluation, the whole card is
            // withheld until the review covers it.
            if (!_grades.TryGetValue(node, out var g)
                || !_reviewEval.TryGetValue(node.Parent!, out var before)
                || !_reviewEval.TryGetValue(node, out var after)) return null;
            reportMoves.Add(new ReportMove(g.Grade, g.Loss, mover * before.Score, mover * after.Score,
                ReferenceEquals(_thinkGame, _game) ? _thinkMs.GetValueOrDefault(node) : 0));
        }
        // A side with no moves yet, such as black after a single red move, gets no card.
        if (reportMoves.Count == 0) return null;

        // A missing Result header is treated as "*", an unfinished game.
        string result = _game.Headers.TryGetValue("Result", out var r) ? r : "*";
        bool won = result == (red ? "1-0" : "0-1");
        var report = GameReport.Compute(reportMoves, won);

        var end = _reportNodes[^1];
        string verdict = result switch
        {
            "1-0" => "红方胜", "0-1" => "黑方胜", "1/2-1/2" => "和棋", _ => "未下完"
        };
        // A single-side report addresses the player as "you".
        string who = ReportSides().Count == 1 ? "你执" + (red ? "红" : "黑") + " · " : "";
        string line1 = $"{who}{verdict} · 共 {_game.MoveNumber(end)} 回合";
        string biggest = "无", biggestGo = "", longest = "—", longestGo = "这盘棋没有用时记录";
        MoveNode? worstNode = null;
        int worstBest = 0;
        if (report.WorstIndex >= 0)
        {
            // plies and reportMoves are parallel lists in the same order, so the report's indices
            // select from both.
            worstNode = plies[report.WorstIndex];
            var worst = reportMoves[report.WorstIndex];
            worstBest = _grades[worstNode].BestMove;
            int mate = EngineScore.MateThreshold;
            // Classifies the worst move: a mate score before that is lost afterwards is a missed
            // mate; a fall to a mated score is an allowed mate; otherwise the loss is in pawns, so
            // a Loss of 250 reads "少 2.5 兵".
            string kind = worst.Before >= mate && worst.After < mate ? "漏杀"
                : worst.After <= -mate && worst.Before > -mate ? "送杀"
                : $"少 {worst.Loss / 100.0:0.0} 兵";
            biggest = MoveNumberText(worstNode);
            biggestGo = $"{worstNode.Notation} · {kind}";
        }
        if (report.LongestIndex >= 0)
        {
            var longestNode = plies[report.LongestIndex];
            longest = MoveNumberText(longestNode);
            longestGo = $"{longestNode.Notation} · {FormatThink(reportMoves[report.LongestIndex].ThinkMs)}";
        }
        var notes = new List<string>();
        // Notes are gathered in priority order, and only the first two are shown.
        if (report.Mistakes == 0) notes.Add("全盘没有明显失误，走得稳健。");
        else if (worstNode != null) notes.Add($"{MoveNumberText(worstNode)}{worstNode.Notation}损失最大，值得重点复盘（点“看最大失误”）。");
        if (report.MissedChances > 0) notes.Add($"有 {report.MissedChances} 次赢棋机会没把握住，领先时要稳扎稳打。");
        else if (report.Chances > 0 && won) notes.Add("抓住了赢棋机会，把优势转化成了胜势。");
        // GradeCounts[0] is the best-move grade; 12 such moves out of 24 gives 24 >= 24, so the
        // note applies.
        if (report.GradeCounts[0] * 2 >= report.Moves) notes.Add("一半以上的着法和 AI 最佳着法一致。");

        return new ReportCard(report, line1, biggest, biggestGo, longest, longestGo,
            string.Join("", notes.Take(2)), worstNode, worstBest);
    }

    /// <summary>
    /// 75_500 ms gives "1 分 15 秒"; 8_400 ms gives "8.4 秒".
    /// </summary>
    private static string FormatThink(long ms) => ms >= 60_000
        ? $"{ms / 60_000} 分 {ms / 1000 % 60:00} 秒" : $"{ms / 1000.0:0.0} 秒";

    /// 回到这一步走之前的局面，并用箭头标出 AI 推荐的着法。
    private void JumpBeforeMove(MoveNode node, int best)
    {
        // The root has no earlier position to return to.
        if (node.Parent == null) return;
        StopReplay();
        _game.GoTo(node.Parent);
        AfterChange(false, false);
        // 只在最佳着是这个局面的合法着时才给箭头。
        if (best != 0 && _game.Position.IsLegal(best))
            _board.HintMove = best;
        _status.Text = "这一步实走 " + node.Notation + "，棋盘上的箭头是 AI 推荐。";
    }

    // 单元测试入口。
    internal void ShowGameReportForTest() => ShowGameReport();
    internal GameReportDialog? ReportDialogForTest => _reportDialog;
    internal void SetThinkMsForTest(MoveNode node, long ms) => RecordThinkTime(node, ms);
    internal int BoardHintForTest => _board.HintMove;
    internal string AiEngineNameForTest => _ai.EngineName;

    public bool InLobby => _lobbyPhase != LobbyPhase.None;

    /// <summary>
    /// Raised by EndLobby with the reason text and whether it ended in error.
    /// </summary>
    public event Action<string, bool>? LobbyEnded;

    /// 房间已建好，等待好友加入。
    public void ShowLobbyWaiting(string title, string? code, Action cancel)
    {
        // Any running network game is left first, and computer players and analysis are switched
        // off so nothing moves on the lobby board.
        if (_net != null) LeaveNetGame();
        StopReplay();
        CancelSearch();
        _computerRed = _computerBlack = false;
        _analysisOn = false;
        _lobbyPhase = LobbyPhase.Waiting;
        _lobby = null;
        // The cancel callback is stored so that LeaveLobby can call it while the room is still
        // waiting.
        _lobbyCancel = cancel;
        _lobbyCode = code;
        _lobbyTitle = title;
        _lobbyRemote = "";
        _lobbyOffer = null;
        _watcherNames = new List<string>();
        ResetLobbyBoard();
        _chatLog.Clear();
        _chatInput.Clear();
        ShowNetUi(true);
        AppendSystem(code != null
            ? "房间已创建，房间号 " + code + "。把房间号发给好友，对方输入后点“加入对局”就会进来。房间 30 分钟内有效。"
            : title + "：等待好友连接……");
        UpdateNetUi();
        UpdateStatus();
        ModesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ResetLobbyBoard()
    {
        // A null FEN starts from the standard position; the board is shown unflipped with a reset
        // clock until an offer is previewed.
        _game = new Game(null);
        ClearStyleOverride();
        _evals.Clear();
        _board.Flipped = false;
        _clockBar.Visible = true;
        ResetClock();
        AfterChange(false, false);
    }

    /// 把提议里的开局局面和本方座位摆到棋盘上。
    private void PreviewLobbyOffer(TimeOffer offer)
    {
        if (_lobby == null) return;
        // HostSide is the host's seat, and the guest takes the other through ^1. With HostSide 0
        // the host plays red and the guest black, so the guest's board is flipped.
        int mySide = _lobby.IsHost ? offer.HostSide : offer.HostSide ^ 1;
        // An empty FEN in the offer means the standard start.
        _game = new Game(offer.Fen.Length > 0 ? offer.Fen : null);
        _board.Flipped = mySide == 1;
        AfterChange(false, false);
    }

    public void EnterLobby(NetLobby lobby)
    {
        if (_net != null) LeaveNetGame();
        // Coming from Waiting, ShowLobbyWaiting has already reset the board and chat, so only a
        // direct join resets them here.
        bool hadSession = _lobbyPhase == LobbyPhase.Waiting;
        _lobbyCancel = null;
        _lobbyPhase = LobbyPhase.Talking;
        _lobby = lobby;
        // Keeps the code shown while waiting if the lobby carries none.
        _lobbyCode = lobby.Code ?? _lobbyCode;
        _lobbyRemote = "";
        _lobbyHello = false;
        _lobbyOffer = null;
        if (!hadSession)
        {
            StopReplay();
            CancelSearch();
            _computerRed = _computerBlack = false;
            _analysisOn = false;
            _watcherNames = new List<string>();
            ResetLobbyBoard();
            _chatLog.Clear();
            _chatInput.Clear();
            ShowNetUi(true);
        }
        var session = lobby.Session;
        // Both handlers check that this session is still the lobby's. Once StartFromLobby or
        // ExitLobby clears _lobby, they ignore traffic on a session the game may now own.
        session.Received += msg =>
        {
            if (ReferenceEquals(_lobby?.Session, session)) OnLobbyMessage(msg);
        };
        session.Disconnected += reason =>
        {
            if (ReferenceEquals(_lobby?.Session, session))
                EndLobby("连接断开：" + reason, true);
        };
        AppendSystem(lobby.IsHost
            ? "好友已进入房间，正在交换信息……"
            : "已进入房间" + (lobby.Code != null ? " " + lobby.Code : "") + "，正在交换信息……");
        session.Start();
        // The hello carries protocol and game versions, which the other side compares, plus the
        // name and profile fields that it displays.
        session.Send(new JsonObject
        {
            ["t"] = "hello",
            ["v"] = NetSession.ProtocolVersion,
            ["game"] = NetSession.GameVersion,
            ["name"] = lobby.LocalName,
            ["years"] = _settings.ChessYears,
            ["sect"] = _settings.Sect,
            ["art"] = _settings.MainArt,
        });
        UpdateNetUi();
        UpdateStatus();
        ModesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Casting a JSON node of the wrong type or format throws, and such a message is then dropped.
    /// The UI is refreshed only if still in the lobby, because the message may have ended it or
    /// started the game.
    /// </summary>
    private void OnLobbyMessage(JsonObject msg)
    {
        try
        {
            HandleLobbyMessage(msg, _lobby);
            if (InLobby)
            {
                UpdateNetUi();
                UpdateStatus();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // 对方发来的畸形消息直接忽略。
        }
    }

    private void HandleLobbyMessage(JsonObject msg, NetLobby? lobby)
    {
        switch ((string?)msg["t"])
        {
            case "hello":
                // Any version mismatch, including a missing field, ends the lobby as an error.
                if ((int?)msg["v"] != NetSession.ProtocolVersion
                    || (int?)msg["game"] != NetSession.GameVersion)
                {
                    EndLobby("对方的程序版本不同，请双方都更新到最新版。", true);
                    break;
                }
                // A blank or missing name falls back to "好友".
                _lobbyRemote = ((string?)msg["name"] ?? "").Trim() is { Length: > 0 } name ? name : "好友";
                _lobbyHello = true;
                AppendSystem(lobby!.IsHost ? _lobbyRemote + " 进入了房间。" : "房主是 " + _lobbyRemote + "。");
                var remoteProfile = AppSettings.ProfileText((int?)msg["years"] ?? 0,
                    (string?)msg["sect"] ?? "", (string?)msg["art"] ?? "");
                if (remoteProfile.Length > 0)
                    AppendSystem(_lobbyRemote + "：" + remoteProfile);
                // Only the host opens negotiation, sending the lobby's configured offer once the
                // guest's hello has arrived.
                if (lobby!.IsHost)
                {
                    var offer = new TimeOffer(lobby.HostSide, lobby.TimerOn, lobby.Minutes,
                        lobby.MoveSeconds, lobby.Byoyomi, lobby.StartFen, lobby.StartLabel);
                    ProposeTimer(offer);
                }
                UpdateNetUi();
                UpdateStatus();
                break;
            case "setup":
                // Only the guest acts on "setup"; the host ignores it.
                if (!lobby!.IsHost)
                {
                    var start = TimeOffer.ReadStart(msg);
                    // Any hostSide other than 1 becomes 0, and missing numbers become 0.
                    var received = new TimeOffer((int?)msg["hostSide"] == 1 ? 1 : 0,
                        (bool?)msg["timerOn"] == true, (int?)msg["minutes"] ?? 0,
                        (int?)msg["moveSeconds"] ?? 0, (int?)msg["increment"] ?? 0,
                        start.Fen, start.Label);
                    _lobbyOffer = received;
                    PreviewLobbyOffer(received);
                    // "agreed" means the host accepted the guest's last counter, so the guest
                    // starts at once. Otherwise the offer is shown as a request to accept or
                    // change.
                    if ((bool?)msg["agreed"] == true)
                    {
                        AppendSystem(_lobbyRemote + " 同意了计时：" + received.TimerText + "。");
                        StartFromLobby(received);
                    }
                    else
                    {
                        int mySide = received.HostSide ^ 1;
                        ShowNetRequest("setup", msg, $"{_lobbyRemote} 提议：你执{Piece.SideName(mySide)}" +
                            $"（{(mySide == 0 ? "先走" : "后走")}），{received.TimerText}", true);
                    }
                }
                break;
            case "setup_reply":
                // The host reacts only while it has an outstanding offer. On acceptance it starts
                // with its own stored offer, not with values from the reply.
                if (lobby!.IsHost && _lobbyOffer != null)
                {
                    if ((bool?)msg["accept"] == true)
                    {
                        AppendSystem(_lobbyRemote + " 同意了。");
                        StartFromLobby(_lobbyOffer);
                    }
                    else
                    {
                        var start = TimeOffer.ReadStart(msg);
                        // A counter replaces the host's offer; only a missing hostSide keeps the
                        // old seat. The notice shows HostSide directly because that is the host's
                        // own seat.
                        _lobbyOffer = _lobbyOffer with
                        {
                            HostSide = ((int?)msg["hostSide"] ?? _lobbyOffer.HostSide) == 1 ? 1 : 0,
                            TimerOn = (bool?)msg["timerOn"] == true,
                            Minutes = (int?)msg["minutes"] ?? 0,
                            MoveSeconds = (int?)msg["moveSeconds"] ?? 0,
                            Byoyomi = (int?)msg["increment"] ?? 0,
                            Fen = start.Fen,
                            StartLabel = start.Label
                        };
                        PreviewLobbyOffer(_lobbyOffer);
                        ShowNetRequest("setup", msg, $"{_lobbyRemote} 希望改为：你执" +
                            $"{Piece.SideName(_lobbyOffer.HostSide)}，{_lobbyOffer.TimerText}", true);
                    }
                }
                break;
            case "chat":
            {
                // Chat is trimmed and cut to MaxChatLength, and an empty result is dropped.
                var text = ((string?)msg["text"] ?? "").Trim();
                if (text.Length > MaxChatLength) text = text[..MaxChatLength];
                if (text.Length == 0) break;
                bool watcher = (string?)msg["from"] == "watcher";
                AppendChat(watcher ? ((string?)msg["name"] ?? "观众") + "（观众）"
                    : (_lobbyRemote.Length > 0 ? _lobbyRemote : "对方"), text, false, watcher);
                break;
            }
            case "watchers":
                // The watcher list is replaced as a whole; a missing array gives an empty list and
                // blank names are removed.
                _watcherNames = (msg["names"] as JsonArray)?
                    .Select(n => (string?)n ?? "").Where(n => n.Length > 0).ToList()
                    ?? new List<string>();
                if ((string?)msg["joined"] is { Length: > 0 } joined) AppendSystem(joined + " 进来观战。");
                if ((string?)msg["left"] is { Length: > 0 } left) AppendSystem(left + " 离开了观战。");
                UpdateNetUi();
                break;
        }
    }

    /// 在大厅里改了计时设置。
    public void OnNetTimerEdited()
    {
        // Outside the lobby, edits do nothing here.
        if (!InLobby) return;
        ApplyTimerSettings();
        // 房主正在商定：按新的计时重发提议。
        if (_lobbyPhase == LobbyPhase.Talking && _lobby is { IsHost: true }
            && _lobbyOffer != null)
        {
            HideNetRequest();
            ProposeTimer(_lobbyOffer with
            {
                TimerOn = _settings.TimerOn, Minutes = _settings.GameMinutes,
                MoveSeconds = _settings.MoveSeconds, Byoyomi = _settings.ByoyomiSeconds,
            });
        }
        else AppendSystem("计时改为：" + TimeControls.Describe(_settings.TimerOn, _settings.GameMinutes,
            _settings.MoveSeconds, _settings.ByoyomiSeconds) + "。");
    }

    /// <summary>
    /// Used by the host only: the offer becomes the pending one, is previewed, and goes out as
    /// "setup" with the start position written by WriteStart.
    /// </summary>
    private void ProposeTimer(TimeOffer offer)
    {
        _lobbyOffer = offer;
        PreviewLobbyOffer(offer);
        var msg = new JsonObject
        {
            ["t"] = "setup",
            ["hostSide"] = offer.HostSide,
            ["timerOn"] = offer.TimerOn,
            ["minutes"] = offer.Minutes,
            ["moveSeconds"] = offer.MoveSeconds,
            ["increment"] = offer.Byoyomi
        };
        offer.WriteStart(msg);
        NetSendLobby(msg);
        AppendSystem($"已提议：你执{Piece.SideName(offer.HostSide)}，{offer.TimerText}。" +
            $"等待 {_lobbyRemote} 确认……");
    }

    private void AnswerLobbyRequest(bool accept, TimeOffer? counter = null)
    {
        var lobby = _lobby;
        var offer = _lobbyOffer;
        if (lobby == null || offer == null) return;
        // Accepting starts the game locally right after telling the other side.
        if (accept)
        {
            // The host repeats the full offer with agreed=true so the guest starts with identical
            // settings. The guest only confirms, and the host then starts with its own stored
            // offer.
            if (lobby.IsHost)
            {
                var msg = new JsonObject
                {
                    ["t"] = "setup", ["agreed"] = true, ["hostSide"] = offer.HostSide,
                    ["timerOn"] = offer.TimerOn, ["minutes"] = offer.Minutes,
                    ["moveSeconds"] = offer.MoveSeconds, ["increment"] = offer.Byoyomi
                };
                offer.WriteStart(msg);
                NetSendLobby(msg);
            }
            else NetSendLobby(new JsonObject { ["t"] = "setup_reply", ["accept"] = true });
            AppendSystem("你同意了：" + offer.TimerText + "。");
            StartFromLobby(offer);
            return;
        }
        if (counter == null)
        {
            // The dialog works in the local player's seat; the choice is converted back to the
            // host's seat below.
            int mySide = lobby.IsHost ? offer.HostSide : offer.HostSide ^ 1;
            using var dlg = new NewGameTimeDialog("修改先后手、开局和计时（发给对方确认）",
                offer.TimerOn, offer.Minutes, offer.MoveSeconds, offer.Byoyomi,
                "改好后发给对方，对方同意就开局；对方也可以再改。开局可选让子，或棋盘摆谱页摆好的局面。",
                mySide, true, SetupFenProvider?.Invoke(), offer.StartLabel, SavedPositionsProvider?.Invoke());
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            {
                // On cancel, the request bar is shown again with the old text minus the "，同意吗？"
                // suffix, but only if the same lobby is still open.
                if (_lobby == lobby) ShowNetRequest("setup", new JsonObject(),
                    _requestText.Text.Replace("，同意吗？", ""), false);
                return;
            }
            // The lobby may have ended while the modal dialog was open.
            if (_lobby != lobby) return;
            counter = offer with
            {
                HostSide = lobby.IsHost ? dlg.MySide : dlg.MySide ^ 1,
                TimerOn = dlg.TimerOn, Minutes = dlg.GameMinutes,
                MoveSeconds = dlg.MoveSeconds, Byoyomi = dlg.ByoyomiSeconds,
                Fen = dlg.StartFen ?? "", StartLabel = dlg.StartLabel
            };
        }
        // A host counter is a fresh "setup"; a guest counter goes out as "setup_reply" with
        // accept=false, which the host treats as a counter.
        if (lobby.IsHost) ProposeTimer(counter);
        else
        {
            _lobbyOffer = counter;
            PreviewLobbyOffer(counter);
            var msg = new JsonObject
            {
                ["t"] = "setup_reply", ["accept"] = false, ["hostSide"] = counter.HostSide,
                ["timerOn"] = counter.TimerOn, ["minutes"] = counter.Minutes,
                ["moveSeconds"] = counter.MoveSeconds, ["increment"] = counter.Byoyomi
            };
            counter.WriteStart(msg);
            NetSendLobby(msg);
            // The guest's own seat is the opposite of HostSide.
            AppendSystem($"已提议：你执{Piece.SideName(counter.HostSide ^ 1)}，{counter.TimerText}。" +
                $"等待 {_lobbyRemote} 确认……");
        }
    }

    /// <summary>
    /// Does nothing when no lobby is open.
    /// </summary>
    private void NetSendLobby(JsonObject message) => _lobby?.Session.Send(message);

    private void StartFromLobby(TimeOffer offer)
    {
        var lobby = _lobby!;
        int mySide = lobby.IsHost ? offer.HostSide : offer.HostSide ^ 1;
        // Lobby state is cleared before the game starts so that the lobby's session handlers stop
        // acting on the session the game takes over.
        _lobbyPhase = LobbyPhase.None;
        _lobby = null;
        HideNetRequest();
        StartNetGame(new NetGameSetup(lobby.Session, mySide, lobby.LocalName,
                        _lobbyRemote.Length > 0 ? _lobbyRemote : "好友",
                        offer.TimerOn, offer.Minutes, offer.MoveSeconds,
                        offer.Byoyomi, false,
                        offer.Fen, offer.StartLabel),
            true);
        // 房主先把开局盘面发给另一方。
        if (lobby.IsHost) NetSend(BuildSync());
    }

    /// 离开大厅：等待中就取消房间，已连接就断开会话。
    private void LeaveLobby()
    {
        // The callback and session are captured before ExitLobby clears them. A waiting room is
        // cancelled through the callback; a connected one has its session disposed.
        var phase = _lobbyPhase;
        if (phase == LobbyPhase.None) return;
        var cancel = _lobbyCancel;
        var session = _lobby?.Session;
        ExitLobby();
        if (phase == LobbyPhase.Waiting) cancel?.Invoke();
        else session?.Dispose();
    }

    /// 回到没有连接时的样子（大厅或网络对弈都结束时都用它）。
    public void ExitLobby()
    {
        // Returns early if no lobby is open, so repeated calls are harmless. It does not release
        // the session; callers do that.
        if (_lobbyPhase == LobbyPhase.None) return;
        _lobbyPhase = LobbyPhase.None;
        _lobby = null;
        _lobbyCancel = null;
        _lobbyCode = null;
        HideNetRequest();
        ShowNetUi(false);
        _clockBar.Visible = true;
        ResetClock();
        UpdateStatus();
        ModesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// 大厅因出错或断线而结束。
    private void EndLobby(string reason, bool error)
    {
        // The session is captured before ExitLobby clears _lobby, disposed after it, and the event
        // is raised last.
        var session = _lobby?.Session;
        ExitLobby();
        session?.Dispose();
        LobbyEnded?.Invoke(reason, error);
    }

    private void UpdateLobbyUi()
    {
        string code = _lobbyCode != null ? "房间 " + _lobbyCode : _lobbyTitle;
        _chatTitle.Text = _lobbyPhase == LobbyPhase.Waiting
            ? code + " · 等待对手加入…"
            : code + " · " + (_lobbyHello ? "对手：" + _lobbyRemote + " · 商定计时" : "正在连接…") + WatchersText;
        _chatTitle.ForeColor = Theme.Text;
        _rematchButton.Visible = false;
        // Swapping is offered only after the hello, while an offer is pending.
        _swapButton.Visible = _lobbyPhase == LobbyPhase.Talking && _lobbyHello && _lobbyOffer != null;
        SetSwapText("红黑交换");
        _copyCodeButton.Visible = _lobbyCode != null;
        string discLabel = _lobbyPhase == LobbyPhase.Waiting ? "取消房间" : "离开房间";
        // The button is resized only when its label actually changes.
        if (_disconnectButton.Text != discLabel)
        {
            _disconnectButton.Text = discLabel;
            _disconnectButton.FitWidth(110);
        }
        // Chat opens only after the other side's hello.
        _chatInput.Enabled = _sendButton.Enabled = _lobbyPhase == LobbyPhase.Talking && _lobbyHello;
    }

    private void UpdateLobbyStatus()
    {
        string where = _lobbyCode != null ? "Internet对战 · 房间 " + _lobbyCode : _lobbyTitle;
        // Waiting takes precedence, then a missing hello, then whether a request is shown and
        // awaiting our confirmation.
        string state = _lobbyPhase == LobbyPhase.Waiting
            ? "等待对手加入…（把房间号发给好友）"
            : !_lobbyHello ? "正在连接…"
            : _requestBar.Visible ? "对手 " + _lobbyRemote + " · 请确认计时"
            : "对手 " + _lobbyRemote + " · 等待对方确认计时…";
        _status.Text = where + "    " + state;
        _status.ForeColor = StatusColor;
    }
}
