/*
 * Runs the networked side of the play page: the chat card and its buttons, lobby side swaps and
 * counter-offers, starting and leaving a network game, a two-sided "start game" handshake, and
 * checking the opponent's moves. StartNetGame installs a setup, hooks the session's events and
 * calls BeginNetRound to reset the game and clock. The clock starts only after NetStartReady and
 * OnRemoteStartReady have set both ready flags and TryBeginNetGame sees them. Outgoing messages go
 * through NetSend. Incoming moves are checked against side, ply and legality before they are
 * played. The timer properties read the network setup while one exists and the saved settings
 * otherwise.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;
using Chess.Core;
using Chess.Net;
using Timer = System.Windows.Forms.Timer;

namespace Chess.UI;

internal sealed partial class PlayPage : UserControl
{
    private void CopyRoomCode()
    {
        // Nothing to copy until a room code exists; TrySet's result picks the success or the
        // clipboard-busy message, so a failure is reported and does not throw.
        if (_lobbyCode == null) return;
        AppendSystem(ClipboardText.TrySet(_lobbyCode)
            ? $"房间号 {_lobbyCode} 已复制。"
            : "剪贴板被其他程序占用，复制失败，请稍后再试。");
    }

    private void SendLobbyChat(string text)
    {
        // Lobby chat is dropped until the room's hello exchange has set _lobbyHello; the typed
        // text then stays in the input box.
        if (_lobby == null || !_lobbyHello) return;
        NetSendLobby(new JsonObject { ["t"] = "chat", ["text"] = text });
        // The message is echoed into the local log straight away rather than waiting for anything
        // to come back.
        AppendChat(_lobby.LocalName, text, mine: true);
        _chatInput.Clear();
    }

    // ------------------------------------------------------------------
    // 房间红黑交换
    // ------------------------------------------------------------------
    private void LobbySwap()
    {
        // Answers the pending offer with a counter-offer whose host side is flipped; XOR with 1
        // toggles 0 and 1, so HostSide 0 becomes 1.
        if (_lobbyOffer == null || _lobby == null) return;
        HideNetRequest();
        AnswerLobbyRequest(false, _lobbyOffer with { HostSide = _lobbyOffer.HostSide ^ 1 });
        UpdateNetUi();
    }

    internal void LobbySwapForTest() => LobbySwap();
    internal void LeaveLobbyForTest() => LeaveLobby();

    internal void LobbyCounterForTest(bool timerOn, int minutes, int moveSeconds, int byoyomi, int mySide = -1, string fen = "", string startLabel = "标准开局")
    {
        if (_lobbyOffer == null || _lobby == null) return;
        HideNetRequest();
        // mySide is given from the local player's view and HostSide is from the host's view: a
        // host keeps it, a guest flips it. A guest asking for side 0 sends HostSide 1. A negative
        // mySide keeps the offer's side.
        int side = mySide < 0 ? _lobbyOffer.HostSide : _lobby.IsHost ? mySide : mySide ^ 1;
        AnswerLobbyRequest(false, _lobbyOffer with
        {
            HostSide = side,
            TimerOn = timerOn,
            Minutes = minutes,
            MoveSeconds = moveSeconds,
            Byoyomi = byoyomi,
            Fen = fen,
            StartLabel = startLabel
        });
    }

    /// <summary>
    /// -1 means no network game is set up.
    /// </summary>
    internal int NetGameMinutes => _net?.GameMinutes ?? -1;
    internal bool LobbyWaiting => _lobbyPhase == LobbyPhase.Waiting;

    /// <summary>
    /// Counts as a network game while only in a lobby, before any setup exists.
    /// </summary>
    public bool IsNetGame => _net != null || InLobby;

    public bool NetConnected => _net != null && _netConnected;

    // ------------------------------------------------------------------
    // 聊天
    // ------------------------------------------------------------------
    private Control BuildChatPanel()
    {
        // The card stays hidden until ShowNetUi(true) shows it.
        _chatCard = new CardPanel { Dock = DockStyle.Bottom, Height = Theme.S(382), Padding = Theme.S(12, 6, 12, 10), Visible = false };
        _chatTitle = new Label { Dock = DockStyle.Top, Height = Theme.S(32), Font = Theme.Font(10.5f, FontStyle.Bold), ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        _requestBar = new Panel { Dock = DockStyle.Top, Height = Theme.S(46), BackColor = Theme.AccentLight, Padding = Theme.S(8, 5, 8, 5), Visible = false };
        _requestText = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.AccentDark, Font = Theme.Font(10.5f), AutoEllipsis = true };
        var agree = new IconButton("\uE8FB", "同意", ButtonKind.Primary) { Dock = DockStyle.Right }.FitWidth(80);
        var refuse = _requestNo = new IconButton("\uE74D", "拒绝", ButtonKind.Outline) { Dock = DockStyle.Right }.FitWidth(80);
        agree.Click += (_, _) => AnswerNetRequest(true);
        refuse.Click += (_, _) => AnswerNetRequest(false);
        // Docked controls added later take the edge first, so refuse sits at the far right with
        // the spacer between it and agree, and the Fill label added first takes the remaining
        // width.
        _requestBar.Controls.Add(_requestText);
        _requestBar.Controls.Add(agree);
        _requestBar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(8), BackColor = Theme.AccentLight });
        _requestBar.Controls.Add(refuse);
        _chatLog = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Card,
            Font = Theme.Font(10f),
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false
        };
        _chatInputRow = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(38), BackColor = Theme.Card };
        _chatInput.Dock = DockStyle.Fill;
        _chatInput.Font = Theme.Font(10.5f);
        _chatInput.MaxLength = MaxChatLength;
        _chatInput.PlaceholderText = "输入聊天内容，回车发送";
        _chatInput.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps Enter from reaching the text box after the message has been
            // sent.
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            SendChat(_chatInput.Text);
        };
        _sendButton = new IconButton("\uE724", "发送", ButtonKind.Primary) { Dock = DockStyle.Right }.FitWidth(80);
        _sendButton.Click += (_, _) => SendChat(_chatInput.Text);
        _chatInputRow.Controls.Add(_chatInput);
        _chatInputRow.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(8), BackColor = Theme.Card });
        _chatInputRow.Controls.Add(_sendButton);
        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = Theme.S(52),
            BackColor = Theme.Card,
            Padding = Theme.S(0, 8, 0, 0),
            WrapContents = false
        };
        _rematchButton = new IconButton("\uE72C", "再来一局", ButtonKind.Primary) { Height = Theme.S(38), Visible = false }.FitWidth(110);
        _disconnectButton = new IconButton("\uE8CD", "结束网络对弈", ButtonKind.Outline) { Height = Theme.S(38) }.FitWidth(130);
        _rematchButton.Margin = new Padding(0, 0, Theme.S(10), 0);
        _disconnectButton.Margin = new Padding(0);
        _rematchButton.Click += (_, _) => NetRequestRematch();
        _disconnectButton.Click += (_, _) => DisconnectClicked();
        _copyCodeButton = new IconButton("\uE8C8", "复制房间号", ButtonKind.Primary) { Height = Theme.S(38), Visible = false }.FitWidth(120);
        _copyCodeButton.Margin = new Padding(0, 0, Theme.S(10), 0);
        _copyCodeButton.Click += (_, _) => CopyRoomCode();
        _swapButton = new IconButton("\uE8AB", "红黑交换", ButtonKind.Primary) { Height = Theme.S(38), Visible = false }.FitWidth(120);
        _swapButton.Margin = new Padding(0, 0, Theme.S(10), 0);
        // The same button has two jobs: in a lobby it flips the pending offer locally, in a game
        // it sends a swap request.
        _swapButton.Click += (_, _) => { if (InLobby) LobbySwap(); else NetRequestSwap(); };
        controls.Controls.Add(_copyCodeButton);
        controls.Controls.Add(_swapButton);
        controls.Controls.Add(_rematchButton);
        controls.Controls.Add(_disconnectButton);
        _chatBoardRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = Theme.S(36),
            BackColor = Theme.Card,
            WrapContents = false,
            Padding = Theme.S(0, 2, 0, 2)
        };
        _chatBoardRow.Controls.Add(new Label
        {
            Text = "棋盘",
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = Theme.Font(10f),
            Margin = Theme.S(0, 6, 8, 0)
        });
        _netBoardBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _netBoardBox.Font = Theme.Font(10f);
        _netBoardBox.Width = Theme.S(210);
        _netBoardBox.Margin = Theme.S(0, 2, 0, 0);
        BoardStyle.FillCombo(_netBoardBox, _settings.NetBoardStyle);
        _netBoardBox.SelectedIndexChanged += (_, _) =>
        {
            // Set while SyncNetBoardBox changes the selection in code, so a programmatic change is
            // not saved back as a user edit.
            if (_syncingNetBoard) return;
            var name = BoardStyle.NameAt(_netBoardBox.SelectedIndex);
            // Re-selecting the current style saves nothing and redraws nothing.
            if (name == _settings.NetBoardStyle) return;
            _settings.NetBoardStyle = name;
            SettingsEdited?.Invoke();
            ApplyBoardStyle();
        };
        _chatBoardRow.Controls.Add(_netBoardBox);
        // The log is added first, so after the docked rows take their edges it fills whatever
        // space is left.
        _chatCard.Controls.Add(_chatLog);
        _chatCard.Controls.Add(_requestBar);
        _chatCard.Controls.Add(_chatBoardRow);
        _chatCard.Controls.Add(_chatTitle);
        _chatCard.Controls.Add(_chatSpacer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(8), BackColor = Theme.Card });
        _chatCard.Controls.Add(_chatInputRow);
        _chatCard.Controls.Add(controls);
        _chatCard.Controls.Add(_netTabs);
        // Switching tabs re-runs the layout swap, using the card's visibility as the network-UI
        // flag.
        _netTabs.SelectedIndexChanged += (_, _) => ShowNetAnalysis(_chatCard.Visible);
        return _chatCard;
    }

    private void SetSwapText(string text)
    {
        // Skips the refit when the text has not changed.
        if (_swapButton.Text == text) return;
        _swapButton.Text = text;
        _swapButton.FitWidth(120);
    }

    /// <summary>网络对弈时第二个选项卡把分析面板搬进聊天卡片，否则放回原处。</summary>
    private void ShowNetAnalysis(bool netUi)
    {
        // Tab index 1 is the analysis tab; outside the network UI the analysis panel is never
        // moved into the card.
        bool analysis = netUi && _netTabs.SelectedIndex == 1;
        foreach (var control in new Control[] { _chatLog, _chatInputRow, _chatSpacer, _chatBoardRow })
            control.Visible = !analysis;
        _chatCard.Height = Theme.S(382);
        if (analysis)
        {
            // Reparents only once. BringToFront gives the panel the lowest index, so it is docked
            // last and its Fill takes the space the other rows leave.
            if (_ai.Parent != _chatCard)
            {
                _chatCard.Controls.Add(_ai);
                _ai.Dock = DockStyle.Fill;
                _ai.BringToFront();
            }
            _ai.Visible = true;
            UpdateCurve();
            return;
        }
        // Puts the panel back at its saved child index so the home container docks it in its old
        // order; it stays hidden while the network UI is on.
        if (_aiHome != null && _ai.Parent != _aiHome)
        {
            _aiHome.Controls.Add(_ai);
            _aiHome.Controls.SetChildIndex(_ai, _aiHomeIndex);
            _ai.Dock = DockStyle.Bottom;
            _ai.Height = Theme.S(340);
            _ai.Visible = !netUi;
        }
    }

    private void SyncNetBoardBox()
    {
        // Index in BoardStyle.All shifted by one for the combo; a name that is not found gives -1
        // and lands on index 0.
        int index = Array.FindIndex(BoardStyle.All, s => s.Name == _settings.NetBoardStyle) + 1;
        if (_netBoardBox.SelectedIndex == index) return;
        _syncingNetBoard = true;
        _netBoardBox.SelectedIndex = index;
        _syncingNetBoard = false;
    }

    private void ShowNetUi(bool on)
    {
        // The chained assignment hides the analysis panel, its bar and its gap whenever the
        // network UI is shown.
        _ai.Visible = _aiBar.Visible = _aiGap.Visible = !on;
        _chatCard.Visible = on;
        ShowNetAnalysis(on);
    }

    private void UpdateNetUi()
    {
        // Before a game exists the lobby draws its own state.
        if (_net == null)
        {
            if (InLobby) UpdateLobbyUi();
            return;
        }
        _copyCodeButton.Visible = false;
        var link = _netConnected ? "已连接" : "已断开";
        // Watchers see the player names once synced or once the host's name is known; until then a
        // syncing notice.
        _chatTitle.Text = _net.Watching
            ? (_watchSynced || _watchHostName.Length > 0 ? $"观战：{WatchRedName}（红）vs {WatchBlackName}（黑）" : "观战：正在同步……") + " · " + link + WatchersText
            : $"对手：{_net.RemoteName}（{_net.Session.RemoteAddress}）· {link}{WatchersText}";
        _chatTitle.ForeColor = _netConnected ? Theme.Text : Theme.Red;
        // Rematch appears only after a finished game and swap only during an unfinished one;
        // watchers get neither.
        _rematchButton.Visible = _netConnected && _netFinished && !_net.Watching;
        _swapButton.Visible = _netConnected && !_netFinished && !_net.Watching;
        SetSwapText("红黑交换");
        var leave = _net.Watching
            ? (_netConnected ? "退出观战" : "结束观战")
            : _netConnected ? "断开" : "结束网络对弈";
        if (_disconnectButton.Text != leave)
        {
            _disconnectButton.Text = leave;
            _disconnectButton.FitWidth(110);
        }
        // Chat cannot be typed or sent while disconnected.
        _chatInput.Enabled = _sendButton.Enabled = _netConnected;
    }

    private void AppendChat(string who, string text, bool mine, bool watcher = false)
    {
        // Own header in AccentDark, a watcher's muted, the opponent's in Red.
        AppendLog($"{who}  {DateTime.Now:HH:mm:ss}\n", mine ? Theme.AccentDark : watcher ? Theme.TextMuted : Theme.Red);
        AppendLog(text + "\n", Theme.Text);
    }

    private void AppendSystem(string text) => AppendLog($"· {text}  {DateTime.Now:HH:mm:ss}\n", Theme.TextMuted);

    private void AppendLog(string text, Color color)
    {
        // Putting an empty selection at the end and setting SelectionColor before SelectedText
        // appends the text in that colour without recolouring earlier lines; the caret then moves
        // to the new end and the log scrolls to it.
        _chatLog.SelectionStart = _chatLog.TextLength;
        _chatLog.SelectionLength = 0;
        _chatLog.SelectionColor = color;
        _chatLog.SelectedText = text;
        _chatLog.SelectionStart = _chatLog.TextLength;
        _chatLog.ScrollToCaret();
    }

    /// <summary>发送聊天：局内发给对局连接；没开局的房间里发给房间。</summary>
    internal void SendChat(string text)
    {
        // Trimmed, then cut to MaxChatLength, because callers other than the input box can pass
        // longer text.
        text = text.Trim();
        if (text.Length > MaxChatLength) text = text[..MaxChatLength];
        // With no game yet, non-empty text in a room goes to the lobby instead.
        if (text.Length > 0 && _net == null && InLobby)
        {
            SendLobbyChat(text);
            return;
        }
        // Empty text, no game or a dropped link sends nothing and leaves the input untouched.
        if (text.Length == 0 || _net == null || !_netConnected) return;
        NetSend(new JsonObject { ["t"] = "chat", ["text"] = text });
        // Watchers are tagged as audience in their own log.
        AppendChat(_net.Watching ? _net.LocalName + "（观众）" : _net.LocalName, text, mine: true);
        _chatInput.Clear();
    }

    // ------------------------------------------------------------------
    // 网络对弈
    // ------------------------------------------------------------------
    public void StartNetGame(NetGameSetup setup) => StartNetGame(setup, keepChat: false);

    /// <summary>keepChat=true：房间里商量改的计时，不要把聊天记录清掉。</summary>
    private void StartNetGame(NetGameSetup setup, bool keepChat)
    {
        // A previous game is left first; LeaveNetGame with a game present does not leave the
        // lobby.
        if (_net != null) LeaveNetGame();
        // keepChat is true when the room changed the timing, so the room and chat log survive.
        if (!keepChat) LeaveLobby();
        StopReplay();
        CancelSearch();
        _net = setup;
        // The session may already be open when handed over.
        _netConnected = setup.Session.IsOpen;
        // Computer players and analysis are switched off for the network game.
        _computerRed = _computerBlack = _analysisOn = false;
        _board.HintMove = 0;
        var session = setup.Session;
        // Handlers are never removed; checking that the session is still the current one makes a
        // replaced session's events do nothing.
        session.Received += msg => { if (_net?.Session == session) OnNetMessage(msg); };
        session.Disconnected += reason => { if (_net?.Session == session) OnNetDisconnected(reason); };
        if (!keepChat)
        {
            _chatLog.Clear();
            _chatInput.Clear();
            _watcherNames = [];
        }
        ShowNetUi(true);
        // Watchers sync from the host; players start a round at once.
        if (setup.Watching) BeginWatching();
        else
        {
            if (!keepChat) AppendSystem($"已连接 {setup.RemoteName}（{session.RemoteAddress}）。");
            BeginNetRound();
        }
        ModesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>用网络双方商定的开局和计时开始一局。</summary>
    private void BeginNetRound()
    {
        var n = _net!;
        StopReplay();
        CancelSearch();
        // An empty StartFen passes null, giving the game's default start position.
        _game = new Chess.Core.Game(n.StartFen.Length > 0 ? n.StartFen : null);
        ClearStyleOverride();
        _evals.Clear();
        _game.Headers["Event"] = n.StartFen.Length > 0 ? $"网络对弈（{n.StartLabel}）" : "网络对弈";
        // Side 0 is red, so LocalSide picks which name goes to which header.
        _game.Headers["Red"] = n.LocalSide == 0 ? n.LocalName : n.RemoteName;
        _game.Headers["Black"] = n.LocalSide == 0 ? n.RemoteName : n.LocalName;
        _game.Headers["Date"] = DateTime.Now.ToString("yyyy.MM.dd");
        // Black sees the board flipped.
        _board.Flipped = n.LocalSide == 1;
        _netFinished = false;
        _netAsking = null;
        _netLocalReady = _netRemoteReady = false;
        HideNetRequest();
        // Recorded after _net is set, so the signature reflects the agreed timing.
        _timerSignature = CurrentTimerSignature;
        _clockBar.Visible = true;
        ResetClock();
        AfterChange(false, false);
        var mode = (n.StartFen.Length > 0 ? n.StartLabel + "，" : "") + TimeControls.Describe(TimerOn, GameMinutes, MoveSeconds, ByoyomiSeconds);
        // The wait-for-both hint is added only while the clock has not started.
        AppendSystem($"新对局：你执{Piece.SideName(n.LocalSide)}，{(n.LocalSide == _game.Position.Side ? "你先走" : "对方先走")}。{mode}。"
                     + (_clockStarted ? "" : "双方都点“开始对局”后开始。"));
    }

    /// <summary>点“开始对局”：双方都点了才开钟。</summary>
    private void NetStartReady()
    {
        // Checked in this order: watcher, link, finished game; a second click or an already
        // running clock returns quietly.
        if (_net!.Watching) { Info("观战不用开始，双方棋手都点了“开始对局”就开始。"); return; }
        if (!_netConnected) { Info("连接已断开。"); return; }
        if (_netFinished) { Info("这一局已经结束，可以点“再来一局”。"); return; }
        if (_clockStarted || _netLocalReady) return;
        _netLocalReady = true;
        // Sent before the local check so the opponent learns even when this click completes the
        // pair.
        NetSend(new JsonObject { ["t"] = "start_ready" });
        if (!_netRemoteReady) AppendSystem("你点了“开始对局”，等对方也点……");
        TryBeginNetGame();
        UpdateStatus();
        UpdateClockBar();
    }

    private void OnRemoteStartReady()
    {
        // A repeated ready message from the opponent is ignored.
        if (_netFinished || _clockStarted || _netRemoteReady) return;
        _netRemoteReady = true;
        if (!_netLocalReady)
        {
            AppendSystem(_net!.RemoteName + " 点了“开始对局”，你也点“开始对局”就开始。");
            if (_settings.PlaySounds) SoundFx.Play(Sfx.Alert);
        }
        TryBeginNetGame();
        UpdateStatus();
        UpdateClockBar();
    }

    private void TryBeginNetGame()
    {
        // Needs both flags; whichever ready arrives second starts the clock, and _clockStarted
        // stops a second start.
        if (!_netLocalReady || !_netRemoteReady || _clockStarted) return;
        BeginClock();
        AppendSystem("双方都点了“开始对局”，对局开始！");
    }

    public void LeaveNetGame()
    {
        // With no game, only the room is left.
        if (_net == null) { LeaveLobby(); return; }
        var session = _net.Session;
        // Clearing _net before Dispose means any Disconnected event raised during Dispose fails
        // the handler's session check.
        _net = null;
        _netConnected = false;
        session.Dispose();
        _netAsking = null;
        HideNetRequest();
        ShowNetUi(false);
        // _net is null now, so the signature and timer properties fall back to the saved settings;
        // the clock is left paused.
        _timerSignature = CurrentTimerSignature;
        _clockBar.Visible = true;
        _clockPaused = true;
        ModesChanged?.Invoke(this, EventArgs.Empty);
        AfterChange(false, false);
    }

    /// <summary>从网络对局抽身前确认；没开网络对局就没这回事。</summary>
    public bool ConfirmLeaveNet()
    {
        if (_net == null && InLobby)
        {
            // The text depends on whether the room is still waiting or already agreeing on timing.
            var text = _lobbyPhase == LobbyPhase.Waiting
                ? "正在房间里等待对手，要取消房间吗？"
                : "正在房间里商定计时，要离开房间吗？";
            if (!Confirm(text, "确认", "确定")) return false;
            LeaveLobby();
            return true;
        }
        if (_net == null) return true;
        // Only a live connection asks first; a dropped game is left without a prompt.
        if (_netConnected && !Confirm(_net.Watching ? "正在观战，要退出吗？" : $"正在和 {_net.RemoteName} 网络对弈，要断开连接吗？", "确认", "确定"))
            return false;
        LeaveNetGame();
        return true;
    }

    /// <summary>断开连接；在房间里则是离开房间。</summary>
    private void DisconnectClicked()
    {
        if (_net == null && InLobby)
        {
            // A waiting room is cancelled without asking; a room in negotiation asks first.
            bool waiting = _lobbyPhase == LobbyPhase.Waiting;
            if (!waiting && !Confirm("离开房间？", "确认", "确定")) return;
            LeaveLobby();
            LobbyEnded?.Invoke(waiting ? "已取消房间。" : "已离开房间。", false);
            return;
        }
        if (_net == null) return;
        // Already disconnected: this click leaves the game entirely.
        if (!_netConnected) { LeaveNetGame(); return; }
        // Watchers leave without a prompt.
        if (!_net.Watching)
        {
            var hint = _netFinished ? $"断开与 {_net.RemoteName} 的连接？" : $"对局还没结束，断开与 {_net.RemoteName} 的连接？";
            if (!Confirm(hint, "确认", "确定")) return;
        }
        // Only the session is disposed and _net is kept, so the board stays and a later click on
        // the disconnected game goes through LeaveNetGame.
        _net.Session.Dispose();
    }

    private void OnNetDisconnected(string reason)
    {
        _netConnected = false;
        _netAsking = null;
        HideNetRequest();
        // && binds tighter than ||, so the save hint is left out when the game is finished or
        // nothing has been played, that is ply 0 with no children.
        AppendSystem($"连接断开：{reason}"
                     + (_netFinished || _game.Current.Ply == 0 && _game.Current.Children.Count == 0
                            ? "。"
                            : "。棋局已保留，可以保存对局。"));
        UpdateNetUi();
        UpdateStatus();
        UpdateClockBar();
    }

    /// <summary>
    /// Timer values joined with "|", e.g. True|10|60|30; changes in any of them change the string.
    /// </summary>
    private string CurrentTimerSignature => $"{TimerOn}|{GameMinutes}|{MoveSeconds}|{ByoyomiSeconds}";

    /// <summary>开局商定的计钟（本地开局用首页设置）。</summary>
    private bool TimerOn => _net?.TimerOn ?? _settings.TimerOn;

    /// <summary>
    /// Each timer value uses the network setup if present, else the saved setting.
    /// </summary>
    private int GameMinutes => _net?.GameMinutes ?? _settings.GameMinutes;

    private int MoveSeconds => _net?.MoveSeconds ?? _settings.MoveSeconds;

    private int ByoyomiSeconds => _net?.Byoyomi ?? _settings.ByoyomiSeconds;

    /// <summary>实时对局走到的尖端。</summary>
    private MoveNode LiveNode
    {
        get
        {
            // Follows the first child from the viewed node to the tip, so the result is the live
            // position even while the user reviews earlier moves.
            var node = _game.Current;
            while (node.Children.Count > 0) node = node.Children[0];
            return node;
        }
    }

    /// <summary>实时对局里轮到谁走。</summary>
    private int LiveSide => _game.StartSide + LiveNode.Ply & 1;

    /// <summary>计钟算谁走：网络对局按实时局面算。</summary>
    private int ClockSide => _net != null ? LiveSide : _game.Position.Side;

    private void GoLive()
    {
        // Already at the tip: nothing to do.
        if (_game.Current.Children.Count == 0) return;
        StopReplay();
        _game.ToEnd();
        AfterChange(false, false);
    }

    /// <summary>
    /// Local games always allow moves; a network game needs a connected, unfinished game, the local
    /// side, no watching, and the board at the tip rather than in review.
    /// </summary>
    private bool NetAllowsMove(int side) => _net == null
                                            || !_net.Watching && _netConnected && !_netFinished
                                                              && side == _net.LocalSide
                                                              && _game.Current.Children.Count == 0;

    private bool RejectInNetGame(string message)
    {
        // Returns true to tell the caller the action was refused; ModesChanged lets listeners
        // restore their mode state.
        if (!IsNetGame) return false;
        ModesChanged?.Invoke(this, EventArgs.Empty);
        Info(message);
        return true;
    }

    private bool NetCheckPlaying()
    {
        if (_net?.Watching == true) { Info("观战中只能看棋和聊天。"); return false; }
        if (!_netConnected) { Info("连接已断开。"); return false; }
        if (_netFinished) { Info("对局已经结束。"); return false; }
        return true;
    }

    private void NetSend(JsonObject message)
    {
        // Silently dropped with no game or no link.
        if (_net != null && _netConnected) _net.Session.Send(message);
    }

    private void UpdateNetStatus()
    {
        var n = _net!;
        var players = n.Watching
            ? $"观战{(_watchHostName.Length > 0 ? $" · 红方 {WatchRedName} · 黑方 {WatchBlackName}" : "")}{(_netConnected ? "" : "（已断开）")}"
            : $"网络对弈 · 你执{Piece.SideName(n.LocalSide)} · 对手 {n.RemoteName}{(_netConnected ? "" : "（已断开）")}";
        string state;
        // A game-over text replaces any turn state.
        if (_gameOver != null)
        {
            state = _gameOver;
        }
        else if (n.Watching)
        {
            // Watcher states in order: unsynced, reviewing history, disconnected, then whose turn
            // it is.
            state = !_watchSynced ? (_netConnected ? "正在同步棋局…" : "连接已断开")
                : _game.Current.Children.Count > 0 ? "回看中（有新着法时自动回到最新一步）"
                : !_netConnected ? "连接已断开"
                : $"轮到{Piece.SideName(_game.Position.Side)}走";
            if (_watchSynced && _game.Current.Children.Count == 0 && _game.Position.InCheck) state += "（被将军）";
        }
        else
        {
            // Reviewing wins over the disconnect and turn states.
            state = _game.Current.Children.Count > 0 ? "回看中（对方走棋后自动回到最新一步）"
                : !_netConnected ? "连接已断开"
                : _game.Position.Side == n.LocalSide ? "轮到你走" : "等待对方走棋…";
            if (_game.Current.Children.Count == 0 && _game.Position.InCheck) state += "（被将军）";
        }
        _status.Text = $"{players}    {state}";
        // Red for a finished game or a dropped link.
        _status.ForeColor = _gameOver != null || !_netConnected ? Theme.Red : StatusColor;
    }

    private void NetSendMove(int move)
    {
        var n = _net!;
        // Moving cancels any request the opponent has pending.
        CancelIncomingRequest();
        // Remaining time goes as -1 when the timer is off or the value is long.MaxValue; a
        // negative time is sent as 0.
        long remain = _remaining[n.LocalSide];
        NetSend(new JsonObject
        {
            ["t"] = "move",
            ["iccs"] = Notation.ToIccs(move),
            ["ply"] = _game.Current.Ply,
            ["remainMs"] = TimerOn && remain != long.MaxValue ? Math.Max(0, remain) : -1L
        });
    }

    /// <summary>对方走棋：着法或步数对不上就断开连接。</summary>
    private void OnRemoteMove(JsonObject msg)
    {
        var n = _net!;
        // Missing fields get defaults that fail the checks below (ply -1) or skip the clock sync
        // (remainMs -1).
        string iccs = (string?)msg["iccs"] ?? "";
        int ply = (int?)msg["ply"] ?? -1;
        long remainMs = (long?)msg["remainMs"] ?? -1;
        // Moves after the game has finished are ignored.
        if (_netFinished) return;
        // Jumps to the tip first so Position and Current.Ply describe the live position, not a
        // reviewed one.
        GoLive();
        int mySide = n.LocalSide;
        int liveSide = mySide ^ 1;
        int move = Notation.ParseIccs(iccs);
        // Requires the opponent to be on move, the ply to be one past ours (at ply 10 only 11
        // passes), a move that parses and a legal move.
        if (_game.Position.Side != liveSide || ply != _game.Current.Ply + 1 || move == 0 || !_game.Position.IsLegal(move))
        {
            AppendSystem($"收到对方无法接受的着法（{iccs}，第 {ply} 步），双方棋局不一致，连接断开。");
            // Disposing the session ends the game; the disconnect handler then reports it.
            n.Session.Dispose();
            return;
        }
        CancelIncomingRequest();
        _ = _game.Play(move);
        AfterChange(false, true);
        // The opponent's clock is set to the value the sender reported, only with the timer on, a
        // value sent, and that side's time not at long.MaxValue.
        if (TimerOn && remainMs >= 0 && _remaining[liveSide] != long.MaxValue)
        {
            _remaining[liveSide] = remainMs; // 以发送方计时器为准，避免双方扣钟不一致
            UpdateClockBar();
        }
    }

}
