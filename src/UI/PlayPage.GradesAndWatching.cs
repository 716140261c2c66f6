/*
 * Turns engine evaluations into per-move grades and shows them, and runs the spectator side of a
 * networked game. Review results reach OnReviewed in any order. Each result is stored in
 * _reviewEval, and GradeMove grades a move once both its parent position and its own position have
 * scores. ReviewText and PaintGradeBadge then read _grades. For spectators, BeginWatching clears
 * state and waits. ApplySync rebuilds the game from a snapshot that the host's BuildSync produced.
 * After that, HandleWatchMessage applies single events while _watchSynced is set. RequestResync
 * clears that flag and asks for a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

internal sealed partial class PlayPage : UserControl
{
    /// <summary>
    /// Each call delivers one node's score and the engine's best move from that node, so a move's
    /// grade is ready only after its own result and its parent's result have both arrived.
    /// </summary>
    private void OnReviewed(Game game, MoveNode node, int red, int best)
    {
        // Drops late results that belong to an earlier game or an earlier review, so grades never
        // mix between games.
        if (!ReferenceEquals(game, _game) || !ReferenceEquals(_reviewGame, game)) return;
        _reviewEval[node] = (red, best);
        _reviewDone++;
        GradeMove(node);
        // This node is the "before" side for each child's move, so a child whose result arrived
        // earlier can be graded only now.
        foreach (var child in node.Children) GradeMove(child);
        _grid.Invalidate();
        UpdateCurve();
    }

    /// <summary>前后两个局面都评过分后，给这一步定级。</summary>
    private void GradeMove(MoveNode node)
    {
        var parent = node.Parent;
        if (parent is null) return;
        // Whichever of the two results arrives second triggers the grade. Until then the move
        // stays ungraded.
        if (!_reviewEval.TryGetValue(parent, out var before) || !_reviewEval.TryGetValue(node, out var after)) return;
        var (beforeScore, bestMove) = before;
        var (afterScore, _) = after;
        // Stored scores are from red's side, and the sign turns them into the mover's side. For a
        // black move with red-side scores 120 then 300, the values passed are -120 and -300, which
        // is a drop for black.
        int sign = _game.IsRedMove(node) ? 1 : -1;
        // The best move stored on the parent is the engine's choice in the position this move was
        // played from, so equality means the mover played the engine's move.
        var grade = MoveGrades.Grade(sign * beforeScore, sign * afterScore, bestMove == node.Move, out int loss);
        _grades[node] = new Graded(grade, loss, bestMove);
    }

    private string ReviewText()
    {
        // Counts grades for one side, limited to nodes on the line shown in the curve. Every
        // MoveGrade value appears in the list, including those with a count of zero.
        string Count(bool red)
        {
            var mine = _grades
                .Where(kv => _curveNodes.Contains(kv.Key) && _game.IsRedMove(kv.Key) == red)
                .Select(kv => kv.Value.Grade)
                .ToList();
            return string.Join(" ", Enum.GetValues<MoveGrade>().Select(x => $"{MoveGrades.Name(x)}{mine.Count(m => m == x)}"));
        }

        if (ReviewBlockedByNet) return "每步评级：对局结束后可以给每一步评级（对局中不用 AI，以示公平）。";
        var lines = new List<string>();
        if (Reviewing) lines.Add($"每步评级中（{_reviewEngine}）：{_reviewDone} / {_reviewTotal} ……");
        else if (_reviewEngine.StartsWith("分析出错")) lines.Add(_reviewEngine);
        var node = _game.Current;
        if (_grades.TryGetValue(node, out var graded))
        {
            string side = _game.IsRedMove(node) ? "红" : "黑";
            string name = MoveGrades.Name(graded.Grade);
            // The default (zero) grade is described as matching the AI's best move, so no loss or
            // alternative is shown for it.
            if (graded.Grade == default)
                lines.Add($"本步 {side} {node.Notation}：{name}（和 AI 最佳着法一致）");
            else
            {
                string bestText = "";
                // A BestMove of 0 means there is no move to show. Chinese notation needs the board
                // before the move, so that position is rebuilt from the parent, and the text is
                // left out if the rebuild fails or the move is illegal there.
                if (node.Parent is not null && graded.BestMove != 0)
                {
                    var position = PositionAt(node.Parent);
                    if (position is not null && position.IsLegal(graded.BestMove))
                        bestText = "，最佳 " + Notation.ToChinese(position, graded.BestMove);
                }
                // Loss is in hundredths of a pawn. A loss of 250 shows as 2.5 pawns.
                lines.Add($"本步 {side} {node.Notation}：{name}（比最佳少 {graded.Loss / 100d:0.0} 兵{bestText}）");
            }
        }
        // The per-side totals are separated by a full-width space. The hint line appears only when
        // nothing else would be shown and there are moves to grade.
        if (_grades.Count > 0) lines.Add("红：" + Count(true) + "\u3000黑：" + Count(false));
        else if (!Reviewing && lines.Count == 0 && _game.HasMoves)
            lines.Add("点着法记录或形势曲线，用最强 AI 给每一步评级（官 / 优 / 良 / 中 / 差）。");
        return string.Join("\n", lines);
    }

    /// <summary>从起始局面走到该节点；路上有走不通的着法就返回 null。</summary>
    private Position PositionAt(MoveNode node)
    {
        // Walks parent links up to the root, which has no move of its own and so is not pushed.
        // Popping the stack then gives the moves in order from the root, and they are replayed
        // from the game's start FEN.
        var path = new Stack<MoveNode>();
        for (var n = node; n.Parent is not null; n = n.Parent) path.Push(n);
        var position = new Position(_game.StartFen);
        foreach (var step in path)
            if (!position.MakeMove(step.Move)) return null;
        return position;
    }

    /// <summary>着法记录单元格右侧画等级小标。</summary>
    private void PaintGradeBadge(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Skips the header row (index -1) and the first column. Only cells whose Tag is a MoveNode
        // that already has a grade get a badge.
        if (e.RowIndex < 0 || e.ColumnIndex < 1 || e.Graphics is null) return;
        if (_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag is not MoveNode node || !_grades.TryGetValue(node, out var graded)) return;
        // The normal cell is painted first and the badge goes on top. Setting Handled afterwards
        // stops the grid from painting the cell again over the badge.
        e.Paint(e.CellBounds, DataGridViewPaintParts.All);
        var cell = e.CellBounds;
        // The badge is square, at most 20 scaled units and 10 less than the cell height. If
        // Theme.S leaves values unchanged, a 28-pixel cell gives min(18, 20) = 18.
        int size = Math.Min(cell.Height - Theme.S(10), Theme.S(20));
        // Right-aligned with a 6-unit inset and centred vertically in the cell.
        var badge = new Rectangle(cell.Right - size - Theme.S(6), cell.Y + (cell.Height - size) / 2, size, size);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.RoundRect(badge, Theme.S(4f)))
        using (var brush = new SolidBrush(GradeColor(graded.Grade)))
            g.FillPath(brush, path);
        TextRenderer.DrawText(g, MoveGrades.Name(graded.Grade), Theme.Font(8.5f, FontStyle.Bold), badge, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        e.Handled = true;
    }

    internal void StartReviewForTest() => StartReview(null, false);

    /// <summary>
    /// Passes the root followed by the path to the current node, with the flag set to true, in
    /// place of the null list used for a full review.
    /// </summary>
    internal void StartQuickReviewForTest() => StartReview(new[] { _game.Root }.Concat(PathTo(_game.Current)).ToList(), true);

    /// <summary>
    /// Clears the stored evaluations and grades together so that a new review cannot grade against
    /// scores left from the old one.
    /// </summary>
    internal void ClearReviewForTest()
    {
        CancelReview();
        _reviewEval.Clear();
        _grades.Clear();
    }

    internal bool ReviewingForTest => Reviewing;

    internal MoveGrade? GradeForTest(MoveNode node) => _grades.TryGetValue(node, out var graded) ? graded.Grade : null;

    /// <summary>
    /// Returns the text the AI panel holds, not a new call to ReviewText.
    /// </summary>
    internal string ReviewTextForTest => _ai.Review;

    public bool IsWatching => _net?.Watching ?? false;
    /// <summary>
    /// Side 0 is red. A host side of 0 means the host plays red and the guest plays black.
    /// </summary>
    private string WatchRedName => _watchHostSide == 0 ? _watchHostName : _watchGuestName;
    private string WatchBlackName => _watchHostSide == 0 ? _watchGuestName : _watchHostName;
    /// <summary>
    /// Any sender other than "host" is treated as the guest and gets the opposite side through XOR
    /// with 1.
    /// </summary>
    private int WatchSideOf(string from) => from == "host" ? _watchHostSide : _watchHostSide ^ 1;
    private string WatchNameOf(string from) => Piece.SideName(WatchSideOf(from)) + " " + (from == "host" ? _watchHostName : _watchGuestName);

    /// <summary>
    /// Clearing _watchSynced makes HandleWatchMessage drop player events until the first sync
    /// snapshot arrives. Names and sides stay blank until then.
    /// </summary>
    private void BeginWatching()
    {
        _watchSynced = false;
        _watchUndo.Clear();
        _watcherNames = new List<string>();
        _watchHostSide = 0;
        _watchHostName = _watchGuestName = "";
        _game = new Game(null);
        ClearStyleOverride();
        _evals.Clear();
        _board.Flipped = false;
        _netFinished = false;
        HideNetRequest();
        _timerSignature = CurrentTimerSignature;
        _clockBar.Visible = true;
        ResetClock();
        AfterChange(false, false);
        AppendSystem("已进入房间观战，正在同步棋局……");
    }

    /// <summary>新一局开始：观战端清空棋盘、重置棋钟，等双方点开始。</summary>
    private void BeginWatchRound()
    {
        // Starts a new round with the current names and sides and leaves _watchSynced as it is.
        // Clearing _watchReady makes both players' start clicks count again.
        StopReplay();
        _game = new Game(null);
        ClearStyleOverride();
        _evals.Clear();
        SetWatchHeaders();
        _netFinished = false;
        _watchUndo.Clear();
        _watchReady.Clear();
        _timerSignature = CurrentTimerSignature;
        _clockBar.Visible = true;
        ResetClock();
        AfterChange(false, false);
        AppendSystem($"新对局：红方 {WatchRedName}，黑方 {WatchBlackName}。双方都点“开始对局”后开始。");
    }

    private void SetWatchHeaders()
    {
        _game.Headers["Event"] = "网络对弈（观战）";
        _game.Headers["Red"] = WatchRedName;
        _game.Headers["Black"] = WatchBlackName;
        _game.Headers["Date"] = DateTime.Now.ToString("yyyy.MM.dd");
    }

    private void ApplySync(JsonObject msg)
    {
        // Any value other than 1, including a missing one, is read as 0, so the host plays red.
        _watchHostSide = (int?)msg["hostSide"] == 1 ? 1 : 0;
        _watchHostName = (string)msg["hostName"] ?? "主机";
        _watchGuestName = (string)msg["guestName"] ?? "好友";
        // Copies the setup record with the snapshot's timer and start settings. Missing numbers
        // become 0 and a missing FEN becomes empty.
        _net = _net with
        {
            RemoteName = WatchRedName + " vs " + WatchBlackName,
            TimerOn = (bool?)msg["timerOn"] ?? false,
            GameMinutes = (int?)msg["minutes"] ?? 0,
            MoveSeconds = (int?)msg["moveSeconds"] ?? 0,
            Byoyomi = (int?)msg["increment"] ?? 0,
            StartFen = (string)msg["fen"] ?? "",
            StartLabel = (string)msg["start"] ?? "标准开局",
        };
        StopReplay();
        CancelSearch();
        // An empty FEN passes null, which gives the standard start. This matches BuildSync, which
        // sends "" for a standard start.
        _game = new Game(_net.StartFen.Length > 0 ? _net.StartFen : null);
        ClearStyleOverride();
        _evals.Clear();
        SetWatchHeaders();
        int imported = 0;
        if (msg["moves"] is JsonArray moves)
            foreach (var o in moves)
            {
                int move = Notation.ParseIccs((string)o ?? "");
                // Replay stops at the first move that fails to parse, is illegal or is rejected.
                // The moves before it stay on the board and imported counts only those.
                if (move == 0 || !_game.Position.IsLegal(move) || !_game.Play(move))
                {
                    AppendSystem("同步来的棋局有误，只显示到出错前。");
                    break;
                }
                imported++;
            }
        _board.Flipped = false;
        _netFinished = false;
        _watchUndo.Clear();
        HideNetRequest();
        _timerSignature = CurrentTimerSignature;
        _clockBar.Visible = true;
        ResetClock();
        // If the snapshot does not say whether the clock started, the clock is taken as started
        // when any move was imported.
        _clockStarted = (bool?)msg["clockStarted"] ?? imported > 0;
        _watchReady.Clear();
        if ((bool?)msg["hostReady"] == true) _watchReady.Add("host");
        if ((bool?)msg["guestReady"] == true) _watchReady.Add("guest");
        // Clock values are copied only when the timer is on. A missing value or -1 leaves the
        // value set by ResetClock, and a negative elapsed time is raised to 0.
        if (TimerOn)
        {
            long red = (long?)msg["redMs"] ?? -1;
            long black = (long?)msg["blackMs"] ?? -1;
            if (red >= 0) _remaining[0] = red;
            if (black >= 0) _remaining[1] = black;
            _moveElapsed = Math.Max(0, (long?)msg["moveElapsedMs"] ?? 0);
        }
        _watchSynced = true;
        AfterChange(false, false);
        var finishedText = (string)msg["endText"];
        // The end is applied only when the snapshot also carries end text and this game has not
        // already ended.
        if ((bool?)msg["finished"] == true && finishedText is not null && _gameOver is null)
            ForceEnd((string)msg["result"] ?? "*", finishedText, finishedText);
        AppendSystem($"已同步棋局：红方 {WatchRedName}，黑方 {WatchBlackName}，已走 {imported} 步。"
            + (_netFinished ? "这一局已经结束。" : ""));
    }

    private void HandleWatchMessage(JsonObject msg)
    {
        string type = (string)msg["t"];
        string from = (string)msg["from"];
        bool accept = (bool?)msg["accept"] ?? false;
        // A sync is always applied, even while unsynced, because it is the message that restores
        // sync.
        if (type == "sync") { ApplySync(msg); return; }
        if (type == "chat" || type == "watchers") { HandleRoomMessage(type, from, msg); return; }
        // Since && binds tighter than ||, the rule is: drop the message when not synced, or when
        // the sender is neither of the two players.
        if (!_watchSynced || from != "host" && from != "guest") return;
        string who = WatchNameOf(from);
        switch (type)
        {
            case "start_ready":
                // Ignored after the game ends, once the clock is running, or when the same player
                // is already in the set (Add returns false). The clock starts when both players
                // are ready.
                if (_netFinished || _clockStarted || !_watchReady.Add(from)) break;
                AppendSystem(who + " 点了“开始对局”。");
                if (_watchReady.Count == 2) { BeginClock(); AppendSystem("对局开始！"); }
                break;
            case "move":
                if (_netFinished) break;
                GoLive();
                int side = WatchSideOf(from);
                int ply = (int?)msg["ply"] ?? -1;
                int move = Notation.ParseIccs((string)msg["iccs"] ?? "");
                // The sender must be the side to move, the ply must be exactly one past the
                // current ply (at ply 10 only 11 is accepted), and the move must parse and be
                // legal. Any mismatch asks for a new snapshot instead of guessing.
                if (_game.Position.Side != side || ply != _game.Current.Ply + 1 || move == 0 || !_game.Position.IsLegal(move))
                { RequestResync(); break; }
                // A new move clears pending undo and adjust requests, since the ply recorded in
                // each of them no longer matches.
                _watchUndo.Clear();
                _watchAdjust.Clear();
                _game.Play(move);
                AfterChange(false, true);
                long remain = (long?)msg["remainMs"] ?? -1;
                // long.MaxValue is the sentinel for an unlimited clock, which BuildSync sends as
                // -1, so that clock is never overwritten.
                if (TimerOn && remain >= 0 && _remaining[side] != long.MaxValue)
                { _remaining[side] = remain; UpdateClockBar(); }
                break;
            case "undo_req":
            {
                int plies = (int?)msg["plies"] ?? 0;
                int sentUndoPly = (int?)msg["ply"] ?? -1;
                // Only requests to take back one or two plies are recorded. Pending requests are
                // keyed by the requester, so a newer request replaces the older one.
                if (plies < 1 || plies > 2) break;
                _watchUndo[from] = (plies, sentUndoPly);
                AppendSystem(who + " 请求悔棋。");
                break;
            }
            case "undo_reply":
            {
                // A reply comes from the other player, so the pending request is looked up under
                // the opposite key and removed whatever the answer was.
                string requester = from == "host" ? "guest" : "host";
                if (!_watchUndo.Remove(requester, out var pending)) break;
                var (undoPlies, undoPly) = pending;
                // The undo runs only if the request was accepted, the game is still going, and the
                // live ply still equals the ply sent with the request.
                if (accept && !_netFinished && LiveNode.Ply == undoPly) NetUndo(undoPlies);
                else AppendSystem(who + " 不同意悔棋。");
                break;
            }
            case "adjust_req":
            {
                string fen = (string)msg["fen"] ?? "";
                // A request with a bad FEN is dropped without a message. A valid one is stored
                // with its ply so the reply can be checked against it.
                if (!ValidAdjustFen(fen)) break;
                _watchAdjust[from] = (fen, (int?)msg["ply"] ?? -1);
                AppendSystem(who + " 请求调整局面（" + DescribeAdjust(fen) + "）。");
                break;
            }
            case "adjust_reply":
            {
                string requester = from == "host" ? "guest" : "host";
                if (!_watchAdjust.Remove(requester, out var pending)) break;
                var (adjustFen, adjustPly) = pending;
                // Uses the same checks as an undo: accepted, game not over, and the live ply
                // unchanged since the request.
                if (accept && !_netFinished && LiveNode.Ply == adjustPly) NetApplyAdjust(adjustFen);
                else AppendSystem(who + " 不同意调整局面。");
                break;
            }
            case "draw_offer":
                if (_netFinished) break;
                AppendSystem(who + " 提议和棋。");
                break;
            case "draw_reply":
                if (_netFinished) break;
                if (accept) ForceEnd("1/2-1/2", "双方同意和棋", "双方同意和棋");
                else AppendSystem(who + " 不同意和棋。");
                break;
            case "resign":
                if (_netFinished) break;
                // The sender is the loser. The result is written from red's side, so a red
                // resignation gives "0-1".
                int loser = WatchSideOf(from);
                string loserName = Piece.SideName(loser), winnerName = Piece.SideName(loser ^ 1);
                AppendSystem(who + " 认输。");
                ForceEnd(loser == 0 ? "0-1" : "1-0", loserName + "认输，" + winnerName + "胜", loserName + "认输");
                break;
            case "timeout":
                if (_netFinished) break;
                string reason = (string)msg["reason"];
                // Only the two known reason texts are passed through. Any other reason, or none,
                // becomes the general timeout wording.
                string timeoutKind = reason == "局时用完" || reason == "单步超时" ? reason : "超时";
                Timeout(WatchSideOf(from), timeoutKind);
                break;
            case "rematch_req":
                if (!_netFinished) break;
                AppendSystem(who + " 请求再来一局。");
                break;
            case "swap_req":
                if (_netFinished) break;
                AppendSystem(who + " 请求红黑交换。");
                break;
            case "swap_reply":
                if (!accept || _netFinished) break;
                // A swap is accepted only during play and a rematch only after the game ends. Both
                // flip the host's side before the names are rebuilt and the round starts again.
                _watchHostSide ^= 1;
                _net = _net with { RemoteName = WatchRedName + " vs " + WatchBlackName };
                AppendSystem("双方红黑交换，重新开局。");
                BeginWatchRound();
                break;
            case "rematch_reply":
                if (!accept || !_netFinished) break;
                _watchHostSide ^= 1;
                _net = _net with { RemoteName = WatchRedName + " vs " + WatchBlackName };
                AppendSystem("再来一局，交换先后手。");
                BeginWatchRound();
                break;
        }
    }

    /// <summary>观战端收到对不上的着法时请求重新同步；正在同步时不重复请求。</summary>
    private void RequestResync()
    {
        // The flag is set again only by ApplySync, so this sends at most one resync request until
        // a snapshot arrives.
        if (!_watchSynced) return;                  // 已经在等同步了
        _watchSynced = false;
        AppendSystem("棋局不同步，正在重新同步……");
        NetSend(new JsonObject { ["t"] = "resync" });
    }

    /// <summary>房间频道消息：现场聊天、观众名单变了。</summary>
    private void HandleRoomMessage(string type, string from, JsonObject msg)
    {
        var setup = _net;
        if (type == "chat")
        {
            string text = ((string)msg["text"] ?? "").Trim();
            // Text is trimmed and cut to MaxChatLength. A message that ends up empty is dropped.
            if (text.Length > MaxChatLength) text = text.Substring(0, MaxChatLength);
            if (text.Length == 0) return;
            // Spectators get a suffix added to their name. In watch mode players are named by side
            // and name, and otherwise the message comes from the single opponent.
            string name = from == "watcher"
                ? ((string)msg["name"] ?? "观众") + "（观众）"
                : setup.Watching ? WatchNameOf(from) : setup.RemoteName;
            AppendChat(name, text, false, from == "watcher");
            return;
        }
        // Replaces the watcher list with its non-empty names. A missing list empties it.
        _watcherNames = msg["names"] is JsonArray list ? list.Select(n => (string)n ?? "").Where(n => n.Length > 0).ToList() : new List<string>();
        string joined = (string)msg["joined"];
        if (joined is { Length: > 0 }) AppendSystem(joined + " 进来观战。");
        string left = (string)msg["left"];
        if (left is { Length: > 0 }) AppendSystem(left + " 离开了观战。");
        UpdateNetUi();
    }

    /// <summary>底栏的观战计数。</summary>
    private string WatchersText => _watcherNames.Count == 0 ? "" : $" · 观众 {_watcherNames.Count} 人";

    /// <summary>房主把当前棋局整盘告诉观战端（含棋钟与准备状态）。</summary>
    private JsonObject BuildSync(JsonNode? to = null)
    {
        var setup = _net;
        var chain = new List<MoveNode>();
        // Only the live line is sent, collected from LiveNode up to the root and reversed so the
        // moves are in play order. Side branches are not sent.
        for (var n = LiveNode; n.Parent is not null; n = n.Parent) chain.Add(n);
        chain.Reverse();
        var moves = new JsonArray();
        foreach (var n in chain) moves.Add(Notation.ToIccs(n.Move));
        // End text is sent only when the recorded forced end belongs to the live node itself.
        bool reported = _forcedEndText is not null && ReferenceEquals(_forcedEndNode, LiveNode);
        // The host builds this snapshot, so its own side and name become hostSide and hostName.
        // The target node is deep-cloned because a JsonNode can belong to only one parent.
        var msg = new JsonObject
        {
            ["t"] = "sync", ["to"] = to?.DeepClone(), ["hostSide"] = setup.LocalSide,
            ["hostName"] = setup.LocalName, ["guestName"] = setup.RemoteName,
            ["timerOn"] = TimerOn, ["minutes"] = GameMinutes, ["moveSeconds"] = MoveSeconds, ["increment"] = ByoyomiSeconds,
            ["fen"] = _game.IsStandardStart ? "" : _game.StartFen,
            ["start"] = setup.StartLabel, ["moves"] = moves,
            ["clockStarted"] = _clockStarted, ["hostReady"] = _netLocalReady, ["guestReady"] = _netRemoteReady,
            ["redMs"] = _remaining[0] == long.MaxValue ? -1L : Math.Max(0L, _remaining[0]),
            ["blackMs"] = _remaining[1] == long.MaxValue ? -1L : Math.Max(0L, _remaining[1]),
            ["moveElapsedMs"] = _moveElapsed,
            ["finished"] = _netFinished,
            ["result"] = _game.Headers.TryGetValue("Result", out var result) ? result : "*",
        };
        if (reported) msg["endText"] = _forcedEndText;
        return msg;
    }

    internal bool WatchSynced => _watchSynced;
    internal IReadOnlyList<string> WatcherNames => _watcherNames;

    /// <summary>
    /// Index-aligned with DepthNames, with seven entries in each array.
    /// </summary>
    private static readonly int[] DepthChoices = { 8, 12, 16, 20, 24, 30, 0 };
    private static readonly string[] DepthNames = { "初期", "初期巅峰", "中期", "中期巅峰", "后期", "后期巅峰", "？？？" };
    private static readonly Color StatusColor = Theme.AccentDark;
    private static readonly string[] RankNames = { "最优", "次优", "第三", "第四", "第五", "第六" };

    /// <summary>和棋请求等一方作答的秒数。</summary>
    internal static int DrawAnswerSeconds { get; set; } = 10;

    /// <summary>评分钳在 ±15 兵。</summary>
    internal static int ClampScore(int s) => Math.Clamp(s, -1500, 1500);

    private sealed partial record TimeOffer(int HostSide, bool TimerOn, int Minutes, int MoveSeconds, int Byoyomi, string Fen = "", string StartLabel = "标准开局")
    {
        /// <summary>
        /// The start label is left out for the standard start, so only the time control is
        /// described.
        /// </summary>
        public string TimerText => (StartLabel == "标准开局" ? "" : StartLabel + "，") + TimeControls.Describe(TimerOn, Minutes, MoveSeconds, Byoyomi);

        public void WriteStart(JsonObject msg)
        {
            // A standard start writes nothing, and the receiver's ReadStart then falls back to the
            // standard start.
            if (Fen.Length == 0) return;
            msg["fen"] = Fen;
            msg["start"] = StartLabel;
        }

        public static (string Fen, string Label) ReadStart(JsonObject msg)
        {
            string fen = (string)msg["fen"] ?? "";
            if (fen.Length == 0) return ("", "标准开局");
            // Building a Position checks the FEN. A FormatException falls back to the standard
            // start, and other exceptions are passed on.
            try { _ = new Position(fen); }
            catch (FormatException) { return ("", "标准开局"); }
            string label = (string)msg["start"];
            // A valid FEN with no label gets the general set-up-position label.
            return (fen, label is { Length: > 0 } ? label : "摆谱局面");
        }
    }
}
