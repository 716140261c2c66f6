using System.Diagnostics;
using System.Text.Json.Nodes;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

// 下棋页
internal sealed partial class PlayPage : UserControl
{
    private readonly Chess.Data.AppSettings _settings;
    private readonly EngineHost _engines;
    /// <summary>
    /// Docked to fill the board area. Its MoveAttempted event and CanMoveSide predicate are wired
    /// in the constructor.
    /// </summary>
    private readonly XiangqiBoard _board = new() { Dock = DockStyle.Fill };
    private readonly TurnStatusLabel _status = new();
    private readonly TurnStatusLabel _gameInfo = new();
    private bool _hintOn;
    private IconButton? _hintButton;
    private bool _syncingControls;
    private readonly Dictionary<MoveNode, (int Score, int Depth, int Best)> _evals = new();
    private readonly Dictionary<MoveNode, (int Score, int Depth)> _curve = new();
    /// <summary>
    /// The AI curve reports a point index, and this list maps that index back to a game node. The
    /// click handler bounds-checks the index against it.
    /// </summary>
    private List<MoveNode> _curveNodes = new(); // 曲线上各点对应的结点
    private readonly ComboBox _levelBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _depthBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private (Position pos, MoveNode? at, SearchInfo info, SearchPurpose purpose)? _lastShown;
    /// <summary>
    /// Tooltips stay up for 15000 ms and appear after a 300 ms hover.
    /// </summary>
    private readonly ToolTip _tips = new() { AutoPopDelay = 15000, InitialDelay = 300 };
    private readonly IconButton _replayButton;
    private readonly IconButton _pauseButton;
    private readonly IconButton _undoButton;
    private readonly IconButton _variationButton;
    /// <summary>
    /// The three titles map, by index, to _movesTab, _analysisTab and _infoTab in the selection
    /// handler.
    /// </summary>
    private readonly TabStrip _tabs = new(new[] { "着法记录", "棋局分析", "局面信息" }) { Dock = DockStyle.Top };
    private readonly Panel _movesTab = new() { Dock = DockStyle.Fill, BackColor = Theme.Card };
    /// <summary>
    /// Starts hidden so that only the moves panel, index 0, shows at first.
    /// </summary>
    private readonly Panel _analysisTab = new() { Dock = DockStyle.Fill, BackColor = Theme.Card, Visible = false };
    private readonly Panel _infoTab = new() { Dock = DockStyle.Fill, BackColor = Theme.Card, Visible = false };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly TextBox _comment = new();
    private readonly ListView _analysisList = new();
    private readonly Label _engineLabel = new();
    private readonly Label _infoText = new();
    private readonly TextBox _fenBox = new();
    private readonly AiSummaryPanel _ai = new() { Dock = DockStyle.Bottom };
    private bool _computerRed;
    private bool _computerBlack;
    private bool _analysisOn;
    private string? _gameOver;   // 非 null 表示对局已结束
    private bool _suppressComment;
    private Game _game = new();
    /// <summary>
    /// Ticks every 1000 ms to call ReplayStep. While it is enabled, the board refuses moves.
    /// </summary>
    private readonly System.Windows.Forms.Timer _replayTimer = new() { Interval = 1000 };
    private CancellationTokenSource? _cts;
    private Task<SearchResult>? _task;
    private int _searchId;
    private SearchPurpose _purpose;
    private bool _searching;
    private string? _shownEngineError;
    private readonly (string Script, Game Game)?[] _scripts = new (string, Game)?[2]; // 红方 / 黑方的脚本棋局
    private bool _viewMode;
    private BoardStyle? _styleOverride;     // 棋盘样式的覆盖

    private IconButton _moveNowButton;
    private IconButton _clearVariationsButton;
    private IconButton _previewDemoButton;

    private readonly ComboBox _netBoardBox = new();
    private readonly Button _openingButton = new();
    private readonly CheckBox _useOpeningsBox = new() { Text = "启用开局库", AutoSize = true };
    private readonly CheckBox _pickReplyBox = new() { Text = "后手开局选择", AutoSize = true };
    private readonly Random _openingRng = new();
    private readonly Dictionary<MoveNode, int> _openingHints = new();
    private Game? _replyAskedGame;
    private int _replyAskedPly;
    private (string Script, Game Game)? _gameBlackScript;
    private bool _pickingReply;

    private Position? _previewPos;                    // 正在预览的局面
    private int? _previewRed;
    private int? _previewStartRed;
    private int _previewDemoStep;
    private int[] _previewDemo = Array.Empty<int>();
    /// <summary>
    /// Starts as an already completed task, so code that waits on it never blocks before the first
    /// preview search.
    /// </summary>
    private Task<SearchResult> _previewTask = Task.FromResult<SearchResult>(null!);
    /// <summary>
    /// While this 900 ms timer runs, the board accepts no moves in preview.
    /// </summary>
    private readonly System.Windows.Forms.Timer _previewTimer = new() { Interval = 900 };
    private readonly List<(Position At, int Move, string San, int? EvalBefore, string BestNow)> _previewMoves = new();
    private int _previewGen;
    private int[] _previewBestPv = Array.Empty<int>();
    private IconButton _previewButton;
    private FlowLayoutPanel _previewBar;
    private Label _previewLabel;
    private SearchEngine? _previewEngine;
    private CancellationTokenSource? _previewCts;

    private readonly ClockBar _clockBar = new() { Dock = DockStyle.Top };
    /// <summary>
    /// Drives ClockTick every 100 ms and is started in the constructor.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clockTimer = new() { Interval = 100 };
    /// <summary>
    /// Started at construction, so it gives a single running time base for the clocks.
    /// </summary>
    private readonly Stopwatch _clockWatch = Stopwatch.StartNew();
    private readonly long[] _remaining = new long[2];   // 两方剩余时间（毫秒）
    private readonly long[] _used = new long[2];        // 两方已思考时间（毫秒）
    private long _moveElapsed;
    private long _lastTick;
    private long _byoElapsed;
    private bool _clockStarted;
    private bool _clockPaused;
    private string _timerSignature = "";
    private bool _lastCanStart;
    private bool _adjustPausedClock;
    private string _forcedEndResult = "*";
    private MoveNode? _forcedEndNode;
    private string? _forcedEndText;
    private int _lastWarnSecond = -1;
    private int _playerDrawOffers;
    private int _lastDrawOfferPly;
    private Game? _drawOfferGame;
    private Game? _resignDeclined;
    private MoveNode? _learnedAt;
    private MoveNode? _leveledAt;
    private (int, int)? _pendingLevelUp;

    private HumanManners _manners;
    private readonly Dictionary<MoveNode, int> _fullEvals = new();
    private readonly Random _mannersRng = new();

    private GameReportDialog? _reportDialog;
    private Game? _reportGame;
    private MoveNode? _reportShownAt;
    private List<MoveNode> _reportNodes = new();
    private readonly Dictionary<MoveNode, long> _thinkMs = new(); // 各结点实际算了多久
    private Game? _thinkGame;
    private const int ReportMinPlies = 10;

    private LobbyPhase _lobbyPhase;
    private NetLobby? _lobby;
    private Action? _lobbyCancel;
    private string? _lobbyCode;
    private bool _lobbyHello;
    private TimeOffer _lobbyOffer;
    private IconButton? _copyCodeButton;
    private const int MaxChatLength = 500;

    // 网络对弈身份：null = 未开启
    private NetGameSetup? _net;
    private bool _netConnected;
    private string _lobbyTitle = "";
    private string _lobbyRemote = "";
    private bool _netFinished;
    private string? _netAsking;
    private int _undoPlies;
    private int _undoAtPly;
    private string? _netAsked;
    private JsonObject? _netAskedMsg;
    private readonly TextBox _chatInput = new();
    private RichTextBox? _chatLog;
    private readonly TabStrip _netTabs = new(new[] { "对话聊天", "局势分析" }) { Dock = DockStyle.Top };
    private Control? _aiBar;
    private Control? _aiGap;
    private CardPanel? _chatCard;
    private Label? _chatTitle;
    private Panel? _requestBar;
    private Label? _requestText;
    private IconButton? _sendButton;
    private IconButton? _rematchButton;
    private IconButton? _disconnectButton;
    private IconButton? _requestNo;
    private IconButton? _swapButton;
    private Panel? _chatInputRow;
    private Panel? _chatSpacer;
    private Control? _chatBoardRow;
    private Control? _aiHome;
    private int _aiHomeIndex;
    private bool _syncingNetBoard;
    private bool _netLocalReady, _netRemoteReady;
    private System.Windows.Forms.Timer? _requestTimer;
    private int _requestSecondsLeft;

    private string? _adjustFen;
    private int _adjustAtPly;

    private readonly Dictionary<MoveNode, (int Score, int Best)> _reviewEval = new();
    private const int ReviewMsPikafish = 500, ReviewMsBuiltin = 1000;
    private const int QuickBudgetMs = 1200;
    private const int QuickMinMs = 50;
    private const int MaxReviewWorkers = 4;
    private readonly List<UciEngine> _reviewPool = new();
    private string _reviewPoolKey = "";
    private readonly Dictionary<MoveNode, Graded> _grades = new();
    private bool _reviewWarming;
    private Game? _reviewGame;
    private CancellationTokenSource? _reviewCts;
    private int _reviewDone, _reviewTotal;
    private string _reviewEngine = "";

    private int _watchHostSide;
    private bool _watchSynced;
    private string _watchHostName = "";
    private string _watchGuestName = "";
    private readonly Dictionary<string, (int Plies, int AtPly)> _watchUndo = new();
    private readonly Dictionary<string, (string Fen, int AtPly)> _watchAdjust = new();
    private readonly HashSet<string> _watchReady = new();
    private List<string> _watcherNames = new();

    public event Action? SettingsEdited;
    public event EventHandler? ModesChanged;

    /// <summary>
    /// Stores the settings and engine host, then builds the whole page: the bottom toolbar, the
    /// right-hand column (tabs card, AI summary and chat) and the board column. Docking depends on
    /// the order in which controls are added, so reordering Controls.Add calls changes the layout.
    /// </summary>
    public PlayPage(Chess.Data.AppSettings settings, EngineHost engines)
    {
        _settings = settings;
        _engines = engines;
        BackColor = Theme.Window;
        Dock = DockStyle.Fill;

        // Ten columns at 10% each give every toolbar button the same width; the button count in
        // the actions array below matches the column count.
        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = Theme.S(68),
            ColumnCount = 10,
            RowCount = 1,
            BackColor = Theme.Window,
            Padding = Theme.S(0, 12, 0, 0),
        };
        for (int col = 0; col < 10; col++)
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10f));

        _replayButton = new IconButton("\uE768", "回放", ButtonKind.Flat);
        _pauseButton = new IconButton("\uE769", "暂停对局", ButtonKind.Flat);
        _undoButton = new IconButton("\uE7A7", "悔棋", ButtonKind.Flat);
        // The array order sets the column order. Index i becomes column i, and the last entry gets
        // no right margin.
        var actions = new (IconButton Button, Action Click)[]
        {
            (new IconButton("\uE768", "新局", ButtonKind.Success), NewGameClicked),
            (_undoButton, Undo),
            (new IconButton("\uE8FB", "和棋", ButtonKind.Flat) { GlyphColor = Theme.Green }, OfferDraw),
            (new IconButton("\uE7C1", "认输", ButtonKind.Flat) { GlyphColor = Theme.Red }, Resign),
            (_pauseButton, () => TogglePause(true)),
            (new IconButton("\uE895", "翻转棋盘", ButtonKind.Flat), FlipBoard),
            (_replayButton, ToggleReplay),
            (new IconButton("\uE76B", "上一步", ButtonKind.Flat), () => Navigate(g => g.Back())),
            (new IconButton("\uE76C", "下一步", ButtonKind.Flat), () => Navigate(g => g.Forward())),
            (new IconButton("\uE893", "最后", ButtonKind.Flat), () => Navigate(g => { g.ToEnd(); return true; })),
        };
        for (int i = 0; i < actions.Length; i++)
        {
            var (button, click) = actions[i];
            button.Dock = DockStyle.Fill;
            // Every button except the last gets a right gap of S(10). This keeps the final button
            // flush with the right edge.
            button.Margin = new Padding(0, 0, i < actions.Length - 1 ? Theme.S(10) : 0, 0);
            // Each loop pass deconstructs into fresh locals, so each lambda captures its own
            // handler rather than the last one.
            button.Click += (_, _) => click();
            toolbar.Controls.Add(button, i, 0);
        }

        var right = new Panel { Dock = DockStyle.Right, Width = Theme.S(540), BackColor = Theme.Window, Padding = Theme.S(14, 0, 0, 0) };
        _ai.Height = Theme.S(340);
        // A click on the curve first calls StartReview(null, false), even when the jump is then
        // refused. The jump is refused when the index falls outside _curveNodes or names the
        // current node. It is also refused during a preview or a network game. Otherwise replay
        // stops, the game moves to that node and the display refreshes.
        _ai.CurveClicked += i =>
        {
            StartReview(null, false);
            if (i < 0 || i >= _curveNodes.Count || ReferenceEquals(_curveNodes[i], _game.Current)) return;
            if (_previewPos != null || _net != null) return;
            StopReplay();
            _game.GoTo(_curveNodes[i]);
            AfterChange(false, false);
        };

        // The card holds the tab body and the tab strip. The body is added first with Fill, so it
        // takes the space left after the strip docks to the top.
        var card = new CardPanel { Dock = DockStyle.Fill, Padding = Theme.S(10, 6, 10, 10) };
        var tabBody = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.S(0, 10, 0, 0) };
        tabBody.Controls.Add(_movesTab);
        tabBody.Controls.Add(_analysisTab);
        tabBody.Controls.Add(_infoTab);
        card.Controls.Add(tabBody);
        card.Controls.Add(_tabs);
        // Shows only the panel matching the selected index: 0 is moves, 1 is analysis and 2 is
        // info. Adding a tab title means adding a branch here.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            _movesTab.Visible = _tabs.SelectedIndex == 0;
            _analysisTab.Visible = _tabs.SelectedIndex == 1;
            _infoTab.Visible = _tabs.SelectedIndex == 2;
        };
        // The card is added first and fills the space left over. The bottom-docked controls added
        // after it dock earlier, so later additions sit lower in the column.
        right.Controls.Add(card);
        right.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = Theme.S(10), BackColor = Theme.Window });
        right.Controls.Add(_aiBar = BuildAiControls());
        right.Controls.Add(_aiGap = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(10), BackColor = Theme.Window });
        right.Controls.Add(_ai);
        right.Controls.Add(BuildChatPanel());
        // Records the parent of _ai and its child index. That index sets its docking slot among
        // the bottom-docked controls.
        _aiHome = right;
        _aiHomeIndex = right.Controls.GetChildIndex(_ai);

        _variationButton = BuildMovesTab();
        // Subscribed here so that whenever ModesChanged is raised, the hint button and board style
        // are resynced together.
        ModesChanged += (_, _) =>
        {
            SyncHintButton();
            ApplyBoardStyle();
        };
        BuildAnalysisTab();
        BuildInfoTab();

        var boardArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window };
        _status.Dock = DockStyle.Top;
        _status.Height = Theme.S(44);
        // The status bar gets a side to move only outside the lobby, before the game ends and
        // while the clock bar is hidden. A preview position takes precedence over the game
        // position. Every other case yields null.
        _status.SideToMove = () =>
        {
            if (!InLobby && _gameOver == null && !_clockBar.Visible)
                return (_previewPos ?? _game.Position).Side;
            return null;
        };
        _clockBar.StyleProvider = () => _board.Style;
        _status.StyleProvider = () => _board.Style;
        _status.TextAlign = ContentAlignment.MiddleCenter;
        _status.Font = Theme.Font(14f, FontStyle.Bold);
        _status.ForeColor = StatusColor;
        _gameInfo.Dock = DockStyle.Top;
        _gameInfo.Height = Theme.S(44);
        _gameInfo.TextAlign = ContentAlignment.MiddleCenter;
        _gameInfo.Font = Theme.Font(12.5f, FontStyle.Bold);
        // The info strip reports a side only in view mode and only while the game is not over.
        // Like the status bar, it uses the preview position when one exists.
        _gameInfo.SideToMove = () =>
        {
            if (!_viewMode || _gameOver != null)
                return null;
            return (_previewPos ?? _game.Position).Side;
        };
        _gameInfo.StyleProvider = () => _board.Style;
        _gameInfo.ForeColor = Theme.AccentDark;
        _gameInfo.BackColor = Theme.AccentLight;
        _gameInfo.AutoEllipsis = true;
        _gameInfo.Visible = false;
        // Added in reverse of their on-screen order. _board, added first, fills what remains, and
        // _status, added last, docks first and so sits at the very top. Top to bottom, this gives
        // status, preview bar, game info, clock bar, then board.
        boardArea.Controls.Add(_board);
        boardArea.Controls.Add(_clockBar);
        boardArea.Controls.Add(_gameInfo);
        boardArea.Controls.Add(BuildPreviewBar());
        boardArea.Controls.Add(_status);

        // boardArea fills what is left. The toolbar docks first and spans the full width at the
        // bottom, and the right column sits above it.
        Controls.Add(boardArea);
        Controls.Add(right);
        Controls.Add(toolbar);

        _board.MoveAttempted += OnBoardMove;
        // During a preview, either side may move whenever the preview timer is stopped. Otherwise
        // a side may move only if every listed condition holds: game not over, not paused, not in
        // the lobby, not computer-controlled, replay stopped and the network allowing it.
        _board.CanMoveSide = side => _previewPos != null
            ? !_previewTimer.Enabled
            : _gameOver == null && !Paused && !InLobby && !IsComputerSide(side) && !_replayTimer.Enabled && NetAllowsMove(side);
        _replayTimer.Tick += (_, _) => ReplayStep();
        // A clock bar click starts the game when it can start. Otherwise it toggles the pause,
        // passing false where the toolbar's pause button passes true.
        _clockBar.Click += (_, _) =>
        {
            if (CanStartGame)
            {
                StartGame();
                return;
            }
            TogglePause(false);
        };
        _clockTimer.Tick += (_, _) => ClockTick();
        // Started at construction, so ClockTick runs every 100 ms for the page's lifetime whether
        // or not a game is running.
        _clockTimer.Start();

        // Settings are applied before the first AfterChange. The initial display is then built
        // with the board options and style already set.
        ApplySettings();
        AfterChange(false, false);
    }

    public Game Game => _game;
    public bool ComputerRed => _computerRed;
    public bool ComputerBlack => _computerBlack;
    public bool AnalysisOn => _analysisOn;

    /// <summary>
    /// Returns "*" when the Result header is absent or empty; otherwise it returns the header
    /// unchanged. For example, a header of "" gives "*".
    /// </summary>
    public string SuggestedResult
    {
        get
        {
            if (!_game.Headers.TryGetValue("Result", out var result) || result.Length <= 0)
                return "*";
            return result;
        }
    }

    /// <summary>
    /// Copies the two board display flags and invalidates the board so it repaints with them. It
    /// then resyncs style, network board, timer and AI controls. Being public, it can be called
    /// again after settings change.
    /// </summary>
    public void ApplySettings()
    {
        _board.ShowLegalMoves = _settings.ShowLegalMoves;
        _board.ShowLastMove = _settings.ShowLastMove;
        _board.Invalidate();
        ApplyBoardStyle();
        SyncNetBoardBox();
        ApplyTimerSettings();
        SyncAiControls();
    }
}
