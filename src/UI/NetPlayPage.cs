/*
 * Builds the network-play setup page: one scrolling card of labelled rows for the profile, board
 * style, Internet rooms on a relay server and direct LAN play, with a bottom button bar and a
 * header. Every start action runs the same steps: check the input, ask CanStart, put a new
 * CancellationTokenSource in _waiting, go busy, await a NetSession call, then clear _waiting in
 * finally. Player connections end in HandOver, which takes the side, timer and opening choices at
 * that moment and raises Connected. Watching raises GameReady directly instead. CancelWaiting
 * cancels the pending token and resets the UI, so a cancelled await just returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Chess.Data;
using Chess.Net;

namespace Chess.UI;

/// <summary>联网对战准备页：主机 / 加入，地址与端口记本机。</summary>
internal sealed class NetPlayPage : UserControl
{
    /// <summary>真正开局需要的各项参数。</summary>
    public event Action<NetGameSetup>? GameReady;
    /// <summary>换了网络棋盘样式后要求重建对弈页。</summary>
    public event Action? BoardStyleChanged;
    /// <summary>开始联网前问一声能不能开始（返回 false 就不动）。</summary>
    public Func<bool>? CanStart { get; set; }

    /// <summary>
    /// Used both to save settings and to list saved positions for the opening dropdown.
    /// </summary>
    private readonly ChessDb _db;
    private readonly AppSettings _settings;
    private readonly Label _name = new() { AutoSize = true };
    private readonly ComboBox _side = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _start = new() { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 20 };
    private readonly Label _timer = new() { AutoSize = true };
    private readonly TextBox _server = new();
    /// <summary>
    /// "——" means no room code; ShowRoomCode(null) puts it back.
    /// </summary>
    private readonly Label _roomCode = new() { AutoSize = true, Text = "——" };
    private readonly TextBox _roomInput = new();
    private readonly IconButton _createRoomButton;
    private readonly IconButton _joinRoomButton;
    private readonly IconButton _watchButton;
    /// <summary>
    /// Assigning Value outside 1024–65535 throws, which is why the stored port is clamped before
    /// use.
    /// </summary>
    private readonly NumericUpDown _port = new() { Minimum = 1024, Maximum = 65535 };
    private readonly TextBox _address = new();
    private readonly IconButton _hostButton;
    private readonly IconButton _joinButton;
    private readonly IconButton _cancelButton;
    private readonly IconButton _copyCode;
    private readonly IconButton _returnButton;
    private readonly Label _status = new();
    /// <summary>
    /// One extra opening passed in through UseStart, listed after the saved positions; each call
    /// replaces it.
    /// </summary>
    private SavedPosition? _extraStart;
    /// <summary>
    /// Non-null only while a connect or wait is running; LoadValues checks it to keep the
    /// in-progress status, and CancelWaiting cancels it.
    /// </summary>
    private CancellationTokenSource? _waiting;

    public NetPlayPage(ChessDb db, AppSettings settings)
    {
        _db = db;
        _settings = settings;
        BackColor = Theme.Window;
        Dock = DockStyle.Fill;

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Window };
        // Docked to the top, so its height must be set by hand after all rows exist.
        var card = new CardPanel { Dock = DockStyle.Top, Padding = Theme.S(24, 12, 24, 12) };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Theme.Card,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.S(150)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.Controls.Add(table);

        // Every button is 40 units high, with its width fitted to the given value.
        IconButton Button(string glyph, string text, ButtonKind kind, int width)
            => new IconButton(glyph, text, kind) { Height = Theme.S(40) }.FitWidth(width);

        void Section(string text)
        {
            // RowCount++ yields the old count as the new row's index. Adding a RowStyle for every
            // row is what lets the card height be summed later.
            var row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.S(40)));
            var title = new Label
            {
                Text = text, Font = Theme.Font(12, FontStyle.Bold), ForeColor = Theme.Text,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft,
            };
            table.Controls.Add(title, 0, row);
            table.SetColumnSpan(title, 2);
        }

        void Row(string label, Control control, int height = 40, int width = 0)
        {
            var row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.S(height)));
            table.Controls.Add(new Label
            {
                Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Text, Font = Theme.Font(10.5f),
            }, 0, row);
            // 大字号的标签（房间号）保留自己的字体
            if (control is not Label { Font.Size: > 20f })
                control.Font = Theme.Font(10.5f);
            // A fixed width anchors the control left only. Otherwise a control that is not docked
            // to fill is stretched across the column by anchoring both sides.
            if (width > 0)
            {
                control.Width = Theme.S(width);
                control.Anchor = AnchorStyles.Left;
            }
            else if (control.Dock != DockStyle.Fill)
            {
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            table.Controls.Add(control, 1, row);
        }

        // ---------- 我的信息 ----------
        Section("我的信息");
        var profileRow = new FlowLayoutPanel
        {
            Height = Theme.S(40), BackColor = Theme.Card, WrapContents = false,
            Margin = Padding.Empty, AutoSize = true,
        };
        _name.Font = Theme.Font(11, FontStyle.Bold);
        _name.ForeColor = Theme.Text;
        _name.Margin = new Padding(0, Theme.S(10), Theme.S(16), 0);
        var editProfile = new LinkLabel
        {
            Text = "在设置里修改", AutoSize = true, Margin = new Padding(0, Theme.S(11), 0, 0),
            Font = Theme.Font(10),
        };
        editProfile.LinkClicked += (_, _) => EditProfileRequested?.Invoke();
        profileRow.Controls.Add(_name);
        profileRow.Controls.Add(editProfile);
        Row("昵称", profileRow);
        var board = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        BoardStyle.FillCombo(board, _settings.NetBoardStyle);
        // The handler is attached after FillCombo, so filling the list does not run it. The
        // equality check skips saving and the page rebuild when the pick is already the stored
        // style.
        board.SelectedIndexChanged += (_, _) =>
        {
            var picked = BoardStyle.NameAt(board.SelectedIndex);
            if (picked == _settings.NetBoardStyle) return;
            _settings.NetBoardStyle = picked;
            _settings.Save(_db);
            BoardStyleChanged?.Invoke();
        };
        Row("棋盘", board, width: 260);
        Section("Internet对战（通过服务器，任何网络都能连）");
        _server.PlaceholderText = "chess.server.example:52301";
        Row("服务器", _server, width: 300);
        // Index 0 is red and moves first. HostSetup turns index 1 into side 1 and anything else
        // into 0.
        _side.Items.AddRange(["红方（先走）", "黑方（后走）"]);
        _side.SelectedIndex = 0;
        Row("我执", _side, width: 200);
        Row("开局", _start, width: 300);
        // This button goes into the bottom bar, not the timer row; the row holds only the label.
        var editTimer = Button("\uE70F", "修改计时", ButtonKind.Outline, 120);
        editTimer.Click += (_, _) => EditTimer();
        var timerRow = new FlowLayoutPanel { Height = Theme.S(36), BackColor = Theme.Card, WrapContents = false };
        _timer.Margin = new Padding(0, Theme.S(8), 0, 0);
        timerRow.Controls.Add(_timer);
        Row("计时", timerRow);
        _createRoomButton = Button("\uE710", "创建房间", ButtonKind.Primary, 130);
        _cancelButton = Button("\uE74D", "取消等待", ButtonKind.Outline, 120);
        // Shown only while busy; SetBusy toggles it.
        _cancelButton.Visible = false;
        _createRoomButton.Click += async (_, _) => await CreateRoomAsync();
        _cancelButton.Click += (_, _) => CancelWaiting("已取消");
        _returnButton = Button("\uE76B", "返回对局", ButtonKind.Success, 130);
        _returnButton.Visible = false;
        _returnButton.Click += (_, _) => ReturnRequested?.Invoke();
        _roomCode.Font = Theme.Font(26, FontStyle.Bold);
        _roomCode.ForeColor = Theme.Accent;
        _roomCode.Margin = new Padding(0, 0, Theme.S(16), 0);
        // 房间号要能直接复制发给好友（否则就得从状态文字里肉眼抄 6 位数）
        _copyCode = Button("\uE8C8", "复制房间号", ButtonKind.Outline, 120);
        _copyCode.Visible = false;
        // TrySet reports success as a bool, and that picks which status message is shown.
        _copyCode.Click += (_, _) => SetStatus(ClipboardText.TrySet(_roomCode.Text)
            ? $"房间号 {_roomCode.Text} 已复制，发给好友吧。"
            : "剪贴板被其他程序占用，复制失败，请稍后再试。");
        var roomRow = new FlowLayoutPanel { Height = Theme.S(56), BackColor = Theme.Card, WrapContents = false };
        roomRow.Controls.Add(_roomCode);
        _copyCode.Margin = new Padding(0, Theme.S(8), 0, 0);
        roomRow.Controls.Add(_copyCode);
        Row("房间号", roomRow, 56);
        _roomInput.PlaceholderText = "输入 6 位房间号";
        _roomInput.Width = Theme.S(200);
        // The six-digit check in the join and watch paths still runs, because Text set from code
        // can exceed MaxLength and the text may contain non-digits.
        _roomInput.MaxLength = 6;
        _joinRoomButton = Button("\uE774", "加入对局", ButtonKind.Primary, 130);
        _joinRoomButton.Click += async (_, _) => await JoinRoomAsync();
        _watchButton = Button("\uE7B3", "观战", ButtonKind.Outline, 100);
        _watchButton.Click += async (_, _) => await WatchRoomAsync();
        _roomInput.KeyDown += async (_, e) =>
        {
            // SuppressKeyPress keeps Enter from reaching the single-line TextBox, which stops the
            // system beep. Like the button, Enter does nothing while a wait is running.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_joinRoomButton.Enabled) await JoinRoomAsync(); }
        };
        _roomInput.Margin = new Padding(0, Theme.S(6), Theme.S(12), 0);
        Row("加入 / 观战", BarFlow(_roomInput, _joinRoomButton, _watchButton), 50);

        Section("局域网直连（不经服务器，备用）");
        // Clamped so an out-of-range stored port cannot make the assignment throw.
        _port.Value = Math.Clamp(_settings.NetPort, 1024, 65535);
        _port.Width = Theme.S(110);
        _hostButton = Button("\uE774", "直连：创建", ButtonKind.Outline, 120);
        _hostButton.Click += async (_, _) => await HostAsync();
        _port.Margin = new Padding(0, Theme.S(6), Theme.S(12), 0);
        Row("端口", BarFlow(_port, _hostButton), 50);

        _address.PlaceholderText = "对方的 IP:端口，如 192.168.1.5:52300";
        _address.Width = Theme.S(300);
        _address.Margin = new Padding(0, Theme.S(6), Theme.S(12), 0);
        _joinButton = Button("\uE774", "直连：加入", ButtonKind.Outline, 120);
        _joinButton.Click += async (_, _) => await JoinAsync();
        _address.KeyDown += async (_, e) =>
        {
            // Same Enter handling as the room box, guarded by the button's Enabled state.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_joinButton.Enabled) await JoinAsync(); }
        };
        Row("地址", BarFlow(_address, _joinButton), 50);

        Section("状态");
        _status.Dock = DockStyle.Fill;
        _status.ForeColor = Theme.TextMuted;
        _status.Font = Theme.Font(10.5f);
        // The empty label leaves the full value column and 64 units of height for multi-line
        // status text.
        Row("", _status, 64);

        // Must run after every Row and Section call. Before scaling the rows add up to 670 (four
        // sections at 40, six rows at 40, 56, three at 50 and 64), plus the card's vertical
        // padding and 4.
        card.Height = table.RowStyles.Cast<RowStyle>().Sum(r => (int)r.Height) + card.Padding.Vertical + Theme.S(4);
        scroll.Controls.Add(card);
        Controls.Add(scroll);

        var buttonBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = Theme.S(62), BackColor = Theme.Window,
            WrapContents = false, Padding = Theme.S(24, 6, 24, 10),
        };
        // The return and cancel buttons sit here but stay hidden until LoadValues or SetBusy shows
        // them.
        foreach (var button in new IconButton[] { _createRoomButton, _returnButton, _cancelButton, editTimer })
        {
            button.Margin = Theme.S(0, 0, 12, 0);
            buttonBar.Controls.Add(button);
        }
        Controls.Add(buttonBar);
        // The fill panel was added first, so WinForms docks the header and bottom bar before it
        // and the scroll panel takes the space left.
        Controls.Add(new PageHeader("网络棋战",
            "Internet对战：主机点“创建房间”得到 6 位房间号，发给好友；好友输入房间号点“加入对局”即可开始，其他人输入同一个房间号点“观战”可以看棋、聊天。大家都只连服务器，不用管 IP、端口和路由器。局域网里也可以不经服务器直接连。"));

        // The server address is saved when focus leaves the box, and again by TryServer before
        // each use.
        _server.Leave += (_, _) => SaveServer();
        LoadValues();
    }

    /// <summary>从设置重新显示昵称、计时（回到本页时必须调用）。</summary>
    public void LoadValues()
    {
        // Shows the network name, followed by the profile in full-width parentheses when a profile
        // is set.
        _name.Text = LocalName + (_settings.Profile is { Length: > 0 } profile ? $"（{profile}）" : "");
        _server.Text = _settings.NetServer;
        _address.Text = _settings.NetAddress;
        _timer.Text = TimerText(_settings.TimerOn, _settings.GameMinutes, _settings.MoveSeconds, _settings.ByoyomiSeconds);
        ReloadStarts();
        // While a wait runs, its progress message is kept rather than replaced by the idle text.
        if (_waiting == null) SetStatus(StatusIdle());
        // With no CanReturn set, the button stays hidden.
        _returnButton.Visible = CanReturn?.Invoke() ?? false;
    }

    /// <summary>现在有没有对局能返回。</summary>
    public Func<bool>? CanReturn { get; set; }
    public event Action? ReturnRequested;

    /// <summary>选中一个开局（"局面初始化"打开的局面记录）。</summary>
    public void UseStart(string fen, string name, bool announce = true)
    {
        // Id 0 and an empty string mark an opening that is not from the database; only one such
        // opening is kept.
        _extraStart = new SavedPosition(0, "", name, fen);
        ReloadStarts();
        // Selected by reference, since ReloadStarts just appended this same object. This overrides
        // the selection ReloadStarts restored.
        _start.SelectedItem = _extraStart;
        if (announce)
            SetStatus($@"开局选了“{name}”，点“创建房间”把房间号发给好友。");
    }

    /// <summary>测试用：现在有没有能看得见的“返回对局”按钮。</summary>
    internal bool ReturnVisibleForTest => _returnButton.Visible;

    /// <summary>测试用：和对话框里一样改计时——必须立刻反应出来。</summary>
    internal void EditTimerForTest(bool on, int minutes, int moveSeconds, int byoyomi)
    {
        // Writes the same four settings the dialog applies, then takes the same path as EditTimer.
        _settings.TimerOn = on;
        _settings.GameMinutes = minutes;
        _settings.MoveSeconds = moveSeconds;
        _settings.ByoyomiSeconds = byoyomi;
        TimerEdited();
    }

    /// <summary>测试用：用下拉框选了哪种开局。</summary>
    internal string StartLabelForTest => HostSetup().name;

    private static string TimerText(bool on, int minutes, int moveSeconds, int byoyomi)
        => on ? TimeControls.Describe(true, minutes, moveSeconds, byoyomi) : @"不计时";

    /// <summary>
    /// Local addresses are joined with "、"; when there are none, a single placeholder entry takes
    /// their place.
    /// </summary>
    private static string StatusIdle()
        => @"Internet对战：主机创建房间，把房间号告诉好友，好友输入房间号加入对局；对局开始后其他人可以用房间号观战。" + "\n"
           + @"局域网直连：本机地址 " + string.Join("、", NetSession.LocalAddresses().DefaultIfEmpty(@"（没有可用的网卡）"))
           + "。";
    /// <summary>状态栏提示（房间等待时塞进来的提示等）。</summary>
    public void ShowStatus(string text, bool error) => SetStatus(text + "\n" + StatusIdle(), error);

    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.ForeColor = error ? Theme.Red : Theme.TextMuted;
    }

    /// <summary>联网时给对手看的名字：没填昵称就用系统用户名。</summary>
    private string LocalName => _settings.NetName.Trim().Length > 0 ? _settings.NetName.Trim() : Environment.UserName;

    public event Action? EditProfileRequested;
    public event Action? TimerChanged;

    /// <summary>离开本页时保存服务器地址——房间在服务器、而不是本机端口。</summary>
    private void SaveServer()
    {
        // A blank box falls back to the default address, and that default is what gets stored.
        var server = _server.Text.Trim().Length > 0 ? _server.Text.Trim() : @"chess.server.example:52301";
        // Skips the database write when nothing changed.
        if (_settings.NetServer == server) return;
        _settings.NetServer = server;
        _settings.Save(_db);
    }

    private void EditTimer()
    {
        using var dialog = new NewGameTimeDialog(_settings);
        // Cancelling the dialog leaves the settings untouched.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        dialog.ApplyTo(_settings);
        TimerEdited();
    }

    /// <summary>计时一改就记住，并让对弈页跟上——否则关掉再开计时会回到旧值。</summary>
    private void TimerEdited()
    {
        // Saved first, so the label and the TimerChanged listeners see the stored values.
        _settings.Save(_db);
        _timer.Text = TimerText(_settings.TimerOn, _settings.GameMinutes, _settings.MoveSeconds, _settings.ByoyomiSeconds);
        TimerChanged?.Invoke();
    }

    private void SetBusy(bool busy)
    {
        // All five start buttons are locked together, so only one connect or wait can be running
        // from this page.
        _createRoomButton.Enabled = _joinRoomButton.Enabled = _watchButton.Enabled
            = _hostButton.Enabled = _joinButton.Enabled = !busy;
        _cancelButton.Visible = busy;
        // Only leaving the busy state clears the code; going busy keeps whatever the create
        // callback showed.
        if (!busy) ShowRoomCode(null);
    }

    private void ShowRoomCode(string? code)
    {
        _roomCode.Text = code ?? "——";
        _copyCode.Visible = code != null;
    }

    public void CancelWaiting(string status, bool error = false)
    {
        // With nothing waiting this is a no-op, but the UI is still reset and the status set.
        _waiting?.Cancel();
        SetBusy(false);
        SetStatus(status, error);
    }

    /// <summary>测试专用：把服务器地址填成指定的值。</summary>
    internal void SetServerForTest(string server) => _server.Text = server;

    /// <summary>测试专用：选中一个开局，不弹界面。</summary>
    internal void SelectStartForTest(string name)
        => _start.SelectedIndex = _start.Items.Cast<object>()
            .ToList().FindIndex(o => o is SavedPosition position && position.Name == name);

    /// <summary>测试专用：点"创建房间"（会真去连服务器）。</summary>
    internal Task CreateRoomForTest() => CreateRoomAsync();

    /// <summary>测试专用：凭房间码加入（会真去连服务器）。</summary>
    internal Task JoinRoomForTest(string code)
    {
        _roomInput.Text = code;
        return JoinRoomAsync();
    }

    private (int side, bool timer, int minutes, int moveSeconds, int byoyomi, string fen, string name) HostSetup()
    {
        // Anything but index 1 counts as side 0, including no selection.
        var side = _side.SelectedIndex == 1 ? 1 : 0;
        // When the selected item is the plain "标准开局" string entry rather than a SavedPosition, fen
        // is empty and the name is "标准开局".
        return (side, _settings.TimerOn, _settings.GameMinutes, _settings.MoveSeconds,
            _settings.ByoyomiSeconds, _start.SelectedItem is SavedPosition position ? position.Fen : "",
            _start.SelectedItem is SavedPosition current ? current.Name : "标准开局");
    }

    /// <summary>重列开局下拉框：标准开局、保存的局面，以及另外带进来的开局。</summary>
    public void ReloadStarts()
    {
        // 已经创建/进入的房间用的是开局那时的快照，改下拉框不会动在线房间——只影响下一次
        var keep = (_start.SelectedItem as SavedPosition)?.Display;
        // BeginUpdate and EndUpdate batch the refill into one redraw.
        _start.BeginUpdate();
        _start.Items.Clear();
        _start.Items.Add(@"标准开局");
        foreach (var position in SavedPositions.List(_db)) _start.Items.Add(position);
        if (_extraStart != null) _start.Items.Add(_extraStart);
        _start.EndUpdate();
        // 清空列表会丢掉原来的选择：记住的开局能留下就留下，否则退回"标准开局"
        var keptIndex = keep == null ? -1 : _start.Items.Cast<object>()
            .ToList().FindIndex(o => o is SavedPosition position && position.Display == keep);
        // If the remembered opening is gone (deleted, or nothing was remembered), keptIndex is -1 and
        // the selection falls back to index 0, the standard opening.
        _start.SelectedIndex = Math.Max(0, keptIndex);
    }

    /// <summary>先保存再解析服务器地址。</summary>
    private bool TryServer(out string host, out int port)
    {
        // Saving first turns a blank box into the default address before parsing.
        SaveServer();
        // The last argument, RelayPort (52301), is passed as the default port for the server
        // address.
        if (NetSession.TryParseAddress(_settings.NetServer, out host, out port, NetSession.RelayPort))
            return true;
        SetStatus(@"服务器地址格式不对，应该像 chess.server.example:52301", true);
        return false;
    }

    /// <summary>创建房间：连到服务器，等好友凭房间码进来（Internet 对战）。</summary>
    private async Task CreateRoomAsync()
    {
        // The server is checked before CanStart, so a bad address never asks the host page.
        if (!TryServer(out var host, out var port)) return;
        if (CanStart?.Invoke() == false) return;
        // A new source for each attempt; CancelWaiting cancels this token.
        _waiting = new CancellationTokenSource();
        SetBusy(true);
        SetStatus($@"正在连接服务器 {host}:{port} ……");
        string? code = null;
        NetSession session;
        try
        {
            // 服务器一给出房间号就显示出来并通知对弈页，好友还没进来时也能看到
            session = await NetSession.CreateRoomAsync(host, port, c =>
            {
                // The code is kept for HandOver; it stays null if the callback never runs.
                code = c;
                ShowRoomCode(c);
                SetStatus($"房间已创建，房间号 {c}。\n已转到对弈页等待好友加入（30 分钟内有效）。");
                // Passes the label and the code so the listener can show the waiting room.
                RoomWaiting?.Invoke("房间 " + c, c);
            }, _waiting.Token, LocalName);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is TimeoutException or SocketException or IOException or InvalidOperationException)
        { Failed(ServerError(host, port, ex)); return; }
        finally { _waiting = null; }
        HandOver(session, isHost: true, roomCode: code);
    }

    /// <summary>凭房间码加入房间（Internet 对战）。</summary>
    private async Task JoinRoomAsync()
    {
        var code = _roomInput.Text.Trim();
        // " 12345 " trims to 5 characters and is rejected, and "12a456" fails the digit test.
        // char.IsDigit also accepts other Unicode decimal digits, such as full-width ones.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            SetStatus(@"房间号是 6 位数字。", true);
            return;
        }
        if (!TryServer(out var host, out var port)) return;
        if (CanStart?.Invoke() == false) return;
        _waiting = new CancellationTokenSource();
        SetBusy(true);
        SetStatus($@"正在加入房间 {code} ……");
        NetSession session;
        try
        {
            session = await NetSession.JoinRoomAsync(host, port, code, _waiting.Token, LocalName);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is TimeoutException or SocketException or IOException or InvalidOperationException)
        { SetBusy(false); SetStatus(ServerError(host, port, ex), true); return; }
        finally { _waiting = null; }
        HandOver(session, isHost: false, roomCode: code);
    }

    /// <summary>以观战身份进房间（Internet 对战）——只听不下。</summary>
    private async Task WatchRoomAsync()
    {
        var code = _roomInput.Text.Trim();
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            SetStatus(@"房间号是 6 位数字。", true);
            return;
        }
        if (!TryServer(out var host, out var port)) return;
        if (CanStart?.Invoke() == false) return;
        _waiting = new CancellationTokenSource();
        SetBusy(true);
        SetStatus($@"正在进入房间 {code} 观战……");
        NetSession session;
        try
        {
            session = await NetSession.WatchRoomAsync(host, port, code, LocalName, _waiting.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is TimeoutException or SocketException or IOException or InvalidOperationException)
        { SetBusy(false); SetStatus(ServerError(host, port, ex), true); return; }
        finally { _waiting = null; }
        // 观战不走大厅（没有"座位"可填），直接开始并接管网络
        SetBusy(false);
        SetStatus($@"正在观战（房间 {code}）。" + "\n" + StatusIdle());
        // The receiver gets the session before Start is called on it; the opening is always the
        // standard one here.
        GameReady?.Invoke(new NetGameSetup(session, 0, LocalName, "", false, 0, 0, 0, true, "", "标准开局"));
        session.Start();
    }

    /// <summary>
    /// An InvalidOperationException message is shown as it is; other errors are wrapped with
    /// host:port and advice.
    /// </summary>
    private static string ServerError(string host, int port, Exception ex)
        => ex is InvalidOperationException ? ex.Message
            : $"连不上服务器 {host}:{port}：{ex.Message}\n请检查网络，或确认服务器地址正确。";

    private async Task HostAsync()
    {
        // Direct hosting needs no server, so only CanStart is checked first.
        if (CanStart?.Invoke() == false) return;
        var port = (int)_port.Value;
        // The port is written to the database only when it differs from the stored one.
        if (_settings.NetPort != port)
        {
            _settings.NetPort = port;
            _settings.Save(_db);
        }
        _waiting = new CancellationTokenSource();
        SetBusy(true);
        SetStatus($"正在等待好友直连……端口 {port}\n" +
                  "请把下面的地址告诉好友（选和他同一网络的那个）：\n" +
                  string.Join("\n", NetSession.LocalAddresses().Select(a =>
                      "    " + a.Split('（')[0] + ":" + port + "    " + a[a.IndexOf('（')..])) +
                  "\n第一次会弹出 Windows 防火墙询问，请选“允许”。");
        NetSession session;
        try
        {
            // 还在等好友时就通知页面，随时可以切去对弈页设开局
            var waiting = NetSession.HostAsync(port, _waiting.Token);
            if (!waiting.IsCompleted)
                RoomWaiting?.Invoke($"局域网直连 · 端口 {port}", null);
            session = await waiting;
        }
        catch (OperationCanceledException) { return; }
        catch (SocketException ex)
        { Failed($"无法在端口 {port} 等待连接：{ex.Message}\n可能端口被占用，换一个端口再试。"); return; }
        finally { _waiting = null; }
        HandOver(session, isHost: true, roomCode: null);
    }

    private async Task JoinAsync()
    {
        // DefaultPort is passed as the fallback port for the typed address.
        if (!NetSession.TryParseAddress(_address.Text, out var host, out var port, NetSession.DefaultPort))
        {
            SetStatus(@"地址格式不对，应该像 192.168.1.5:52300", true);
            return;
        }
        if (CanStart?.Invoke() == false) return;
        // The trimmed address is stored before connecting, so a failed attempt keeps it too.
        _settings.NetAddress = _address.Text.Trim();
        _settings.Save(_db);
        _waiting = new CancellationTokenSource();
        SetBusy(true);
        SetStatus($"正在连接 {host}:{port} ……");
        NetSession session;
        try
        {
            session = await NetSession.JoinAsync(host, port, _waiting.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is TimeoutException or SocketException)
        {
            SetBusy(false);
            SetStatus($"连不上 {host}:{port}：{ex.Message}\n请确认对方已经“直连：创建”、地址和端口正确，并且防火墙允许连接。", true);
            return;
        }
        finally { _waiting = null; }
        HandOver(session, isHost: false, roomCode: null);
    }

    /// <summary>
    /// Shared by create, join, host and direct join once a session exists.
    /// </summary>
    private void HandOver(NetSession session, bool isHost, string? roomCode)
    {
        SetBusy(false);
        SetStatus((isHost ? @"好友已进入房间，" : @"已进入房间，") + "请在对弈页商定计时后开局。" + "\n" + StatusIdle());
        // The side, timer and opening are read now, at connect time, so changes made while waiting
        // do count.
        var (side, timer, minutes, moveSeconds, byoyomi, fen, startName) = HostSetup();
        Connected?.Invoke(new NetLobby(session, isHost, LocalName, roomCode,
            side, timer, minutes, moveSeconds, byoyomi, fen, startName));
    }

    /// <summary>房间在等人（或创建房间中）。</summary>
    public event Action<string, string?>? RoomWaiting;

    /// <summary>连上后交给对弈页商定开局。</summary>
    public event Action<NetLobby>? Connected;
    public event Action<string>? WaitFailed;

    /// <summary>
    /// Used only by the hosting paths; besides resetting the page it notifies WaitFailed listeners.
    /// </summary>
    private void Failed(string message)
    {
        SetBusy(false);
        SetStatus(message, true);
        WaitFailed?.Invoke(message);
    }

    /// <summary>把几个控件排成一行，靠左排。</summary>
    internal static FlowLayoutPanel BarFlow(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            Height = Theme.S(46), BackColor = Theme.Card, WrapContents = false,
        };
        foreach (var control in controls)
        {
            control.Margin = new Padding(0, 0, Theme.S(12), 0);
            row.Controls.Add(control);
        }
        return row;
    }
}
