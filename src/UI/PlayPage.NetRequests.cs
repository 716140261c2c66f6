/*
 * Runs the request-and-reply protocol of a two-player network game. Incoming JSON lines are routed
 * by their "t" field. A request from the opponent waits on the request bar until it is answered. A
 * request we send is recorded in _netAsking until the matching reply arrives. Undo and adjust
 * requests carry the ply they were made at, and both sender and answerer check that ply and
 * whether the game has finished before applying them, so both boards stay the same. When both
 * players send a draw, rematch or swap request at the same time, the incoming one counts as
 * agreement; rematch and swap flip LocalSide with XOR 1 and begin a new round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Chess.Book;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

internal sealed partial class PlayPage
{
    /// <summary>收到一行网络消息。</summary>
    private void OnNetMessage(JsonObject msg)
    {
        // With no network game in progress, the message is dropped.
        if (_net == null)
        {
            return;
        }

        // A field of an unexpected JSON type makes the casts below throw. Only
        // InvalidOperationException and FormatException are absorbed; any other exception still
        // propagates.
        try
        {
            HandleNetMessage(msg, _net);
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException)  // 畸形消息忽略，不管连接
        {
        }
    }

    /// <summary>处理网络消息。观众发来的只收聊天；观战时交给观战处理。</summary>
    private void HandleNetMessage(JsonObject msg, NetGameSetup net)
    {
        // While spectating, the whole message goes to the watch handler and none of the player
        // protocol below applies.
        if (net.Watching)
        {
            HandleWatchMessage(msg);
            return;
        }

        var from = (string?)msg["from"];
        // A message marked as coming from a watcher may only carry chat; every other type from a
        // watcher is dropped.
        if (from == "watcher" && (string?)msg["t"] != "chat")
        {
            return;  // 观众不参加对弈
        }

        var them = net.RemoteName;
        // Sides are 0 and 1, so XOR with 1 gives the opponent's side. For example, a local side of
        // 0 makes theirSide equal 1.
        var theirSide = net.LocalSide ^ 1;
        // accept is true only when the field is present and holds true, so a missing or null field
        // reads as a refusal.
        var accept = msg["accept"]?.GetValue<bool>() == true;
        switch ((string?)msg["t"])
        {
            case "move":
                OnRemoteMove(msg);
                break;
            case "start_ready":
                OnRemoteStartReady();
                break;

            case "chat":
            case "watchers":
                HandleRoomMessage((string?)msg["t"], from, msg);
                break;
            case "sync_req":  // 观众请求对局回放
                // Only the host answers a replay request, so a non-host player leaves it
                // unanswered.
                if (net.Session.IsHost)
                {
                    NetSend(BuildSync(msg["to"]));
                }

                break;

            case "undo_req":
                {
                    // Missing fields get defaults that the check below rejects: plies 0 is outside
                    // 1..2, and ply -1 never equals a live ply. plies > ply refuses undoing more
                    // than has been played; for example, plies 2 at ply 1 is refused without
                    // prompting the user.
                    var plies = (int?)msg["plies"] ?? 0;
                    var ply = (int?)msg["ply"] ?? -1;
                    // 已经不在请求时的局面，或者步数不对 → 直接拒绝
                    if (_netFinished || plies is < 1 or > 2 || ply != LiveNode.Ply || plies > ply)
                    {
                        NetSend(new JsonObject { ["t"] = "undo_reply", ["accept"] = false });
                    }
                    else
                    {
                        ShowNetRequest("undo", msg, $"{them} 请求悔棋（退回 {plies} 步）");
                    }

                    break;
                }
            case "adjust_req":
                {
                    // An empty FEN fails ValidAdjustFen and ply -1 never matches, so a request
                    // missing either field is refused without showing the bar.
                    var fen = (string?)msg["fen"] ?? "";
                    var ply = (int?)msg["ply"] ?? -1;
                    if (_netFinished || ply != LiveNode.Ply || !ValidAdjustFen(fen))
                    {
                        NetSend(new JsonObject { ["t"] = "adjust_reply", ["accept"] = false });
                    }
                    else
                    {
                        ShowNetRequest("adjust", msg, $"{them} 请求调整局面（{DescribeAdjust(fen)}）");
                    }

                    break;
                }
            case "adjust_reply":
                // A reply counts only while our own request of the same kind is still pending; a
                // stray or repeated reply is ignored.
                if (_netAsking != "adjust")
                {
                    break;
                }

                _netAsking = null;
                // Even after the peer accepts, the new position is applied only if nobody has
                // moved since the request, that is, LiveNode.Ply still equals the ply saved in
                // _adjustAtPly.
                if (accept && !_netFinished && LiveNode.Ply == _adjustAtPly && _adjustFen != null)
                {
                    AppendSystem("对方同意调整局面。");
                    NetApplyAdjust(_adjustFen);
                }
                else
                {
                    AppendSystem(accept ? "局面已经变了，调整作废。" : "对方不同意调整局面。");
                }

                // The stored FEN is cleared on every outcome, so a later reply cannot reuse it.
                _adjustFen = null;
                break;

            case "undo_reply":  // 对方回应了我的悔棋请求
                if (_netAsking != "undo")
                {
                    break;
                }

                _netAsking = null;
                // The number of plies undone is the count saved when our request was sent, not a
                // value taken from the reply.
                if (accept && !_netFinished && LiveNode.Ply == _undoAtPly)
                {
                    AppendSystem("对方同意悔棋。");
                    NetUndo(_undoPlies);
                }
                else
                {
                    AppendSystem("对方不同意悔棋。");
                }

                break;
            case "draw_offer":
                // A draw offer that arrives after the game ended is refused automatically.
                if (_netFinished)
                {
                    NetSend(new JsonObject { ["t"] = "draw_reply", ["accept"] = false });  // 已结束
                    break;
                }

                if (_netAsking == "draw")
                {
                    _netAsking = null;  // 双方同时提议，直接按同意处理
                    NetSend(new JsonObject { ["t"] = "draw_reply", ["accept"] = true });
                    AppendSystem("双方同时提和。");
                    // Each side calls ForceEnd on its own board; the peer does the same when it
                    // receives the accepting draw_reply.
                    ForceEnd("1/2-1/2", "双方同意和棋", "双方同意和棋", null, null);
                }
                else
                {
                    ShowNetRequest("draw", msg, $"{them} 提议和棋");
                    Say("对方提和");
                }

                break;
            case "draw_reply":
                if (_netAsking != "draw")
                {
                    break;
                }

                _netAsking = null;
                if (accept && !_netFinished)
                {
                    AppendSystem("对方同意和棋。");
                    ForceEnd("1/2-1/2", "双方同意和棋", "双方同意和棋", null, null);
                }
                else
                {
                    AppendSystem("对方不同意和棋。");
                    Say("对方拒绝和棋");
                }

                break;

            case "resign":
                if (_netFinished)
                {
                    break;  // 已经结束的不重复结算
                }

                AppendSystem($"{them} 认输。");
                // The result string gives side 0's score first, so when the resigning opponent is
                // side 0 the result is "0-1".
                var loser = Piece.SideName(theirSide);
                var winner = Piece.SideName(net.LocalSide);
                ForceEnd(theirSide == 0 ? "0-1" : "1-0", $"{loser}认输，{winner}胜", $"{loser}认输");
                break;
            case "timeout":
                {
                    if (_netFinished)
                    {
                        break;
                    }

                    var reason = (string?)msg["reason"];
                    // Only the two known reason texts are shown as sent. Any other or missing
                    // reason becomes the generic timeout text, so free text from the peer never
                    // reaches the log.
                    var why = reason == "局时用完" || reason == "单步超时" ? reason : "超时";
                    AppendSystem($"{them} {why}。");
                    Timeout(theirSide, why!);
                    break;
                }
            case "rematch_req":
                // A rematch is possible only after the game has ended; during play the request is
                // refused at once.
                if (!_netFinished)
                {
                    NetSend(new JsonObject { ["t"] = "rematch_reply", ["accept"] = false });
                    break;
                }

                if (_netAsking == "rematch")
                {
                    // Both sides asked for a rematch: this side accepts, and each side flips its
                    // own LocalSide once.
                    _netAsking = null;
                    NetSend(new JsonObject { ["t"] = "rematch_reply", ["accept"] = true });
                    StartRematch();
                }
                else
                {
                    ShowNetRequest("rematch", msg, $"{them} 请求再来一局（交换先后手）");
                }

                break;
            case "rematch_reply":
                if (_netAsking != "rematch")
                {
                    break;
                }

                _netAsking = null;
                if (accept && _netFinished)
                {
                    StartRematch();
                }
                else
                {
                    AppendSystem("对方暂时不想再来一局。");
                }

                break;

            case "swap_req":
                if (_netFinished)
                {
                    NetSend(new JsonObject { ["t"] = "swap_reply", ["accept"] = false });
                    break;
                }

                if (_netAsking == "swap")
                {
                    // When both sides ask to swap at once, only the host turns this into an
                    // acceptance. The non-host still has _netAsking set to "swap", so the host's
                    // accepting swap_reply then starts the swap there too. Each side flips exactly
                    // once.
                    if (!net.Session.IsHost)
                    {
                        break;  // 只有服务器拥有开局权威
                    }

                    _netAsking = null;  // 双方同时请求：按同意处理
                    NetSend(new JsonObject { ["t"] = "swap_reply", ["accept"] = true });
                    StartSwap();
                }
                else
                {
                    // At ply 0 nothing has been played yet; later, the text warns that the current
                    // game will be discarded.
                    var text = LiveNode.Ply == 0 ? $"{them} 请求红黑交换" : $"{them} 请求红黑交换（这一局作废，重新开局）";
                    ShowNetRequest("swap", msg, text);
                }

                break;
            case "swap_reply":
                if (_netAsking != "swap")
                {
                    break;
                }

                _netAsking = null;
                if (accept && !_netFinished)
                {
                    StartSwap();
                }
                else
                {
                    AppendSystem("对方不同意红黑交换。");
                }

                break;
        }
    }

    /// <summary>来自对手的请求：在提示条上等我答复；之前还没答复的请求先按拒绝回掉。</summary>
    private void ShowNetRequest(string kind, JsonObject msg, string text, bool alert = true)
    {
        // Only one incoming request is shown at a time. The lobby "setup" prompt is exempt from
        // the refusal and is simply replaced.
        if (_netAsked != null && _netAsked != "setup")
        {
            ReplyNetRequest(_netAsked, false);
        }

        // Any running countdown is stopped before the new request may start its own.
        StopRequestCountdown();
        _netAsked = kind;
        _netAskedMsg = msg;
        _requestText.Text = text + "，同意吗？";
        // For the lobby setup prompt, the second button reads "modify" instead of "refuse".
        SetRequestNoText(kind == "setup" ? "修改" : "拒绝");
        _requestBar.Visible = true;
        if (kind == "draw")
        {
            StartRequestCountdown(DrawAnswerSeconds);  // 对方的和棋提议限时答复
        }

        if (!alert)
        {
            return;  // 不提醒：不写系统消息，也不出声
        }

        AppendSystem(text + "。");
        if (_settings.PlaySounds)
        {
            SoundFx.Play(Sfx.Alert);
        }
    }

    private void HideNetRequest()
    {
        _netAsked = null;
        _netAskedMsg = null;
        _requestBar.Visible = false;
        StopRequestCountdown();
    }

    private void StartRequestCountdown(int seconds)
    {
        _requestSecondsLeft = seconds;
        SetRequestNoText($"拒绝（{seconds}）");
        // A WinForms timer ticks on the UI thread, so the handler may update controls and answer
        // the request directly.
        _requestTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _requestTimer.Tick += (_, _) =>
        {
            // Counting example: with 3 seconds the label reads 3, then 2 and 1 on the first two
            // ticks, and the third tick answers with a refusal. Answering hides the bar, which
            // disposes this timer.
            if (--_requestSecondsLeft > 0)
            {
                SetRequestNoText($"拒绝（{_requestSecondsLeft}）");
                return;
            }

            AnswerNetRequest(false);  // 超时按拒绝答
            AppendSystem($"{DrawAnswerSeconds} 秒内没有答复，已自动拒绝。");
        };
        _requestTimer.Start();
    }

    private void StopRequestCountdown()
    {
        // Disposing the timer also stops it; the button label is reset only when a countdown was
        // actually running.
        if (_requestTimer != null)
        {
            _requestTimer.Dispose();
            _requestTimer = null;
            SetRequestNoText("拒绝");
        }
    }

    private void SetRequestNoText(string no)
    {
        if (_requestNo.Text == no)
        {
            return;  // 每秒一次进来：没变就别动布局
        }

        _requestNo.Text = no;
        _requestNo.FitWidth(80);  // 钮宽随字数变，布局自动重排
    }

    /// <summary>向对方发送对某类请求的答复。</summary>
    private void ReplyNetRequest(string kind, bool accept)
    {
        // The default arm covers "rematch".
        var replyType = kind switch
        {
            "undo" => "undo_reply",
            "draw" => "draw_reply",
            "swap" => "swap_reply",
            "adjust" => "adjust_reply",
            _ => "rematch_reply"
        };
        NetSend(new JsonObject { ["t"] = replyType, ["accept"] = accept });
    }

    /// <summary>对方发来的悔棋 / 和棋 / 调整请求已失效：明确拒绝并清掉提示条。</summary>
    private void CancelIncomingRequest()
    {
        // Only undo, draw and adjust prompts are withdrawn here; a pending swap, rematch or setup
        // prompt stays on the bar.
        var kind = _netAsked;
        if (kind is not ("undo" or "draw" or "adjust"))
        {
            return;
        }

        ReplyNetRequest(kind, false);
        var note = kind == "undo" ? "对方的悔棋请求已失效。"
                   : kind == "adjust" ? "对方的调整局面请求已失效。"
                   : "对方的和棋提议已失效。";
        AppendSystem(note);
        HideNetRequest();
    }

    /// <summary>接受 / 拒绝（提示条的按钮，以及开局前挡住棋盘时 [Y] / [Esc] 键）。</summary>
    internal void AnswerNetRequest(bool accept)
    {
        // Kind and message are read first because HideNetRequest clears both fields.
        var kind = _netAsked;
        var msg = _netAskedMsg;
        HideNetRequest();

        // The lobby setup prompt is answered through the lobby path and sends no reply message
        // from here.
        if (kind == "setup")
        {
            AnswerLobbyRequest(accept, null);
            if (InLobby)
            {
                UpdateNetUi();  // 不是发起者：提示条仍显示商定进度
                UpdateStatus();
            }

            return;
        }

        // With nothing pending, or with the connection gone, no reply is sent.
        if (kind == null || msg == null || !_netConnected)
        {
            return;
        }

        switch (kind)
        {
            case "undo":
                {
                    // The plies range was checked before the prompt was shown. Only the ply is
                    // checked again, because moves may have been made while the prompt waited.
                    var plies = (int?)msg["plies"] ?? 1;
                    var ply = (int?)msg["ply"] ?? -1;
                    var apply = accept && !_netFinished && LiveNode.Ply == ply;  // 局面变过就作废
                    // The reply carries the decision actually applied, so an acceptance voided by
                    // a later move reaches the peer as a refusal and neither side undoes.
                    ReplyNetRequest(kind, apply);
                    if (apply)
                    {
                        NetUndo(plies);
                    }
                    else
                    {
                        AppendSystem(accept ? "局面已经变了，悔棋请求作废。" : "你拒绝了悔棋。");
                    }

                    break;
                }
            case "adjust":
                {
                    var fen = (string?)msg["fen"] ?? "";
                    var ply = (int?)msg["ply"] ?? -1;
                    // The FEN is validated again before applying, just as it was when the request
                    // arrived.
                    var apply = accept && !_netFinished && LiveNode.Ply == ply && ValidAdjustFen(fen);
                    ReplyNetRequest(kind, apply);
                    if (apply)
                    {
                        NetApplyAdjust(fen);
                    }
                    else
                    {
                        AppendSystem(accept ? "局面已经变了，调整请求作废。" : "你拒绝了调整局面。");
                    }

                    break;
                }
            case "draw":
                {
                    var apply = accept && !_netFinished;
                    ReplyNetRequest(kind, apply);
                    if (apply)
                    {
                        ForceEnd("1/2-1/2", "双方同意和棋", "双方同意和棋", null, null);
                    }
                    else
                    {
                        AppendSystem("你拒绝了和棋。");
                    }

                    break;
                }
            case "rematch":
                {
                    // A rematch is applied only after the game has ended, the opposite condition
                    // to draw and swap.
                    var apply = accept && _netFinished;
                    ReplyNetRequest(kind, apply);
                    if (apply)
                    {
                        StartRematch();
                    }
                    else
                    {
                        AppendSystem("你拒绝了再来一局。");
                    }

                    break;
                }
            case "swap":
                {
                    var apply = accept && !_netFinished;
                    ReplyNetRequest(kind, apply);
                    if (apply)
                    {
                        StartSwap();
                    }
                    else
                    {
                        AppendSystem("你拒绝了红黑交换。");
                    }

                    break;
                }
        }
    }

    /// <summary>上一个请求还在等答复时不能再发新请求。</summary>
    private bool NetCanAsk()
    {
        if (_netAsking == null)
        {
            return true;
        }

        Info("正在等对方答复上一个请求。");
        return false;
    }

    /// <summary>轮到对手时悔 1 步；轮到自己时悔 2 步（连对手那步一起退）。</summary>
    private void NetRequestUndo()
    {
        if (!NetCheckPlaying() || !NetCanAsk())
        {
            return;
        }

        var ply = LiveNode.Ply;
        var plies = LiveSide == _net!.LocalSide ? 2 : 1;  // 轮到自己 → 2 步回到自己刚走之前
        // Example: when it is our turn at ply 1, the opponent made the only move so far, and
        // asking for 2 plies is refused here.
        if (ply < plies)
        {
            Info("你还没有走棋，不能悔棋。");
            return;
        }

        // The count and ply are saved so the undo_reply handler can check that the board has not
        // changed before undoing.
        _netAsking = "undo";
        _undoPlies = plies;
        _undoAtPly = ply;
        NetSend(new JsonObject { ["t"] = "undo_req", ["plies"] = plies, ["ply"] = ply });
        AppendSystem($"已请求悔棋（退回 {plies} 步），等待对方答复……");
    }

    /// <summary>悔棋得到同意：双方各自退回同样的步数 → 同样的局面。</summary>
    private void NetUndo(int plies)
    {
        // Before any node is removed, the view returns to the live position and any running engine
        // search is cancelled.
        GoLive();
        CancelSearch();
        // The loop stops once the current node has no parent, so it never goes past the start
        // position.
        for (var undid = 0; undid < plies && _game.Current.Parent != null; undid++)
        {
            _game.DeleteCurrent();
        }

        _game.Headers.Remove("Result");  // 悔到终局前一步，终局标记失效
        // After the undo, the elapsed time for the side to move starts again from zero.
        _moveElapsed = 0;
        AfterChange(false, false);
        AppendSystem($"已悔棋 {plies} 步。");
    }

    // ==================== 调整局面 ====================

    /// <summary>能不能开始调整局面（网络对弈中须双方同意 + 终局后不改动）；预览时会先退出预览。</summary>
    private bool NetBeginAdjust()
    {
        if (_net == null)
        {
            // Before a network game starts, the position may be edited only while waiting in the
            // lobby or as lobby host; it then becomes the room's starting position.
            if (_lobbyPhase == LobbyPhase.Waiting || (_lobby?.IsHost ?? false))
            {
                if (_previewPos != null)
                {
                    EndPreview(false);
                }

                return true;  // 还没开局：把这里当成设开局局面
            }

            Info("还在商定开局：点提示条上的“修改”可以换开局（让子局、局面库、摆谱局面）；开局后可以再用棋局调整（要对方同意）。");
            return false;
        }

        if (!NetCheckPlaying() || !NetCanAsk())
        {
            return false;
        }

        if (_previewPos != null)
        {
            EndPreview(false);
        }

        StopReplay();  // 先停复盘
        return true;
    }

    /// <summary>对弈中发局面请求 / 房间里设开局局面时的摆谱面板取值；其它场合（人机等）没有。</summary>
    public (string Text, string Intro)? NetAdjustTexts
    {
        get
        {
            // Returns the button caption and intro text for the setup panel: one pair before the
            // game starts, another during play, and null outside network games.
            if (IsNetGame)
            {
                return _net == null
                    ? ("设为房间开局", "还没开局：摆好后设为这个房间的开局局面，对手进来商定时按它开局（让子、残局都行）。")
                    : ("发给对方（同意后接着下）", "网络对弈中的当前局面。调整好后发给对方，对方同意后两边都从这个局面接着下，计时接着走（不暂停）。");
            }

            return null;
        }
    }

    /// <summary>开局局面设好了（参数为 FEN）。</summary>
    public event Action<string>? LobbyStartAdjusted;
    private void LobbyAdjustStart(string fen)
    {
        // The candidate starting position must pass the same check as an in-game adjustment.
        if (!ValidAdjustFen(fen))
        {
            Info("这个局面不合规，不能当开局。");
            return;
        }

        LobbyStartAdjusted?.Invoke(fen);
        if (_lobby is { IsHost: true } && _lobbyOffer is { } offer)  // 房间里商定开局中：节奏/让子按新局面刷新
        {
            HideNetRequest();
            ProposeTimer(offer with { Fen = fen, StartLabel = "摆谱局面" });
        }
        else  // 不在商定中：直接设开局局面
        {
            // Outside an active negotiation, the whole game is replaced by one that starts from
            // the chosen position.
            _game = new Game(fen);
            AfterChange(false, false);
            AppendSystem($"开局局面已设好（{DescribeAdjust(fen)}），对手进来后按这个局面商定开局。");
        }
    }

    /// <summary>发送调整局面的请求（等对方同意）。</summary>
    private void NetRequestAdjust(string fen)
    {
        // With no game started yet, the FEN sets the lobby's starting position instead of being
        // sent as a request.
        if (_net == null)
        {
            LobbyAdjustStart(fen);
            return;
        }

        if (!NetCheckPlaying() || !NetCanAsk())
        {
            return;
        }

        if (!ValidAdjustFen(fen))
        {
            Info("这个局面不合规，不能发给对方。");
            return;
        }

        _netAsking = "adjust";
        _adjustFen = fen;
        // The ply and FEN are saved; the adjust_reply handler applies _adjustFen only if the ply
        // still matches.
        _adjustAtPly = LiveNode.Ply;
        NetSend(new JsonObject { ["t"] = "adjust_req", ["fen"] = fen, ["ply"] = _adjustAtPly });
        AppendSystem($"已请求调整局面（{DescribeAdjust(fen)}），等待对方答复……");
    }

    /// <summary>调整得到同意后：整局重置为新局面，计时接着走。</summary>
    private void NetApplyAdjust(string fen)
    {
        GoLive();
        StopReplay();
        CancelSearch();
        if (_previewPos != null)
        {
            EndPreview(false);
        }

        // Headers are copied before _game is replaced. Result, FEN and SetUp are left out because
        // they describe the old game and its position.
        var headers = new Dictionary<string, string>(_game.Headers);
        _game = new Game(fen);
        foreach (var (key, value) in headers)
        {
            if (key is not ("Result" or "FEN" or "SetUp"))
            {
                _game.Headers[key] = value;  // 保留赛事/双方信息
            }
        }

        // The forced-end markers and the cached evaluations belong to the old game and are
        // cleared.
        _forcedEndNode = null;
        _forcedEndText = null;
        _evals.Clear();
        _moveElapsed = _byoElapsed = 0;
        // Per-move and byoyomi time restart. _lastTick is moved to the current stopwatch reading
        // so elapsed time is measured from this moment.
        _lastTick = _clockWatch.ElapsedMilliseconds;
        AfterChange(false, false);
        AppendSystem("局面已调整，轮到" + Piece.SideName(_game.Position.Side) + "走，计时接着走。");
    }

    /// <summary>局面合规且轮到的一方有棋可走。</summary>
    private static bool ValidAdjustFen(string fen)
    {
        try
        {
            var pos = new Position(fen);
            // A FEN is valid only when SetupRules reports no problems and the side to move has at
            // least one legal move, so a position with the mover already mated or stalemated is
            // rejected.
            return SetupRules.Validate(pos.CopyBoard(), pos.Side).Any() == false && pos.HasLegalMove();
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            // Parse errors in a FEN sent by the peer count as an invalid position instead of
            // escaping to the message handler.
            return false;  // 对方发来的局面格式不对：按不合规处理
        }
    }

    /// <summary>调整局面时系统消息里的简短摘要。</summary>
    private static string DescribeAdjust(string fen)
    {
        // Counts uppercase letters in the board field as red pieces and lowercase letters as
        // black; digits and '/' count as neither. Every call in this code comes after
        // ValidAdjustFen has accepted the FEN.
        var board = fen.Split(' ')[0];
        return $"调整后轮到{Piece.SideName(new Position(fen).Side)}走，红 {board.Count(char.IsUpper)} 子、黑 {board.Count(char.IsLower)} 子";
    }

    /// <summary>主动提议和棋，等对方回复（不回复算拒绝）。</summary>
    private void NetOfferDraw()
    {
        if (!NetCheckPlaying() || !NetCanAsk())
        {
            return;
        }

        // No local timer runs here; the peer's countdown sends a refusal if the offer goes
        // unanswered.
        _netAsking = "draw";
        NetSend(new JsonObject { ["t"] = "draw_offer" });
        AppendSystem($"已提议和棋，等待对方答复（{DrawAnswerSeconds} 秒内不答复算拒绝）……");
    }

    internal void NetResign()
    {
        if (_net == null || _net.Watching || _netFinished)
        {
            return;
        }

        // The resign message is sent before the game ends locally; a peer whose game has already
        // ended ignores it.
        NetSend(new JsonObject { ["t"] = "resign" });
        var side = _net.LocalSide;
        var lose = Piece.SideName(side);
        // side ^ 1 is the opponent: side 0 gives 1, and side 1 gives 0.
        var win = Piece.SideName(side ^ 1);
        AppendSystem("你认输了。");
        ForceEnd(side == 0 ? "0-1" : "1-0", $"{lose}认输，{win}胜", $"{lose}认输");
    }

    private void NetRequestRematch()
    {
        if (_net == null || _net.Watching)
        {
            return;
        }

        if (!_netConnected)
        {
            Info("连接已断开。");
            return;
        }

        if (!_netFinished)
        {
            Info("这一局还没结束。");
            return;
        }

        if (!NetCanAsk())
        {
            return;
        }

        _netAsking = "rematch";
        NetSend(new JsonObject { ["t"] = "rematch_req" });
        AppendSystem("已请求再来一局（交换先后手），等待对方答复……");
    }

    private void NetRequestSwap()
    {
        if (!NetCheckPlaying() || !NetCanAsk())
        {
            return;
        }

        if (LiveNode.Ply > 0 && !Confirm("红黑交换要从开局重新下，这一局作废。确定向对方请求吗？", "确认", "确定"))
        {
            return;
        }

        _netAsking = "swap";
        NetSend(new JsonObject { ["t"] = "swap_req" });
        AppendSystem("已请求红黑交换，等待对方答复……");
    }

    private void StartSwap()
    {
        // with builds a new setup value with the local side flipped, replacing _net. BeginNetRound
        // then starts from the new side, and ModesChanged lets listeners refresh.
        _net = _net! with { LocalSide = _net.LocalSide ^ 1 };
        AppendSystem("双方红黑交换，重新开局。");
        BeginNetRound();
        ModesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StartRematch()
    {
        _net = _net! with { LocalSide = _net.LocalSide ^ 1 };  // 再来一局交换先后手
        AppendSystem("再来一局，交换先后手。");
        BeginNetRound();
        ModesChanged?.Invoke(this, EventArgs.Empty);
    }

    internal string NetChatText => _chatLog.Text;
    /// <summary>
    /// Returns -1 when there is no network game.
    /// </summary>
    internal int NetLocalSide => _net?.LocalSide ?? -1;
    internal bool NetGameFinished => _netFinished;

    internal string? NetPendingRequest => _netAsked;

    internal void PlayLocalMove(int move) => OnBoardMove(move);

    internal bool NetLocalReadyForTest => _netLocalReady;

    internal void SelectNetTabForTest(int index)
    {
        _netTabs.SelectedIndex = index;
    }

    /// <summary>只用于集成测试；真实用户用“悔棋”按钮。</summary>
    internal void NetUndoForTest() => Undo();

    internal void NetDrawForTest() => NetOfferDraw();

    internal void NetRematchForTest() => NetRequestRematch();

    /// <summary>
    /// Sends swap_req without the playing check and confirmation dialog used by NetRequestSwap.
    /// </summary>
    internal void NetSwapForTest()
    {
        if (NetCanAsk())
        {
            _netAsking = "swap";
            NetSend(new JsonObject { ["t"] = "swap_req" });
        }
    }
}
