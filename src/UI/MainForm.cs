/*
 * Builds the main window: every feature page sits hidden in one content panel, with a left
 * navigation column and a top bar of actions and engine toggles, and the constructor wires the
 * pages' events to each other through this form. ShowPage keeps exactly one page visible,
 * remembers where the user was before opening settings, and calls SyncToolbar so the toggles
 * mirror the play page without firing their handlers. Human-versus-computer games start through
 * StartAiGame, which records its side, opening label, opening id and Game object in _aiStarted so
 * AfterSettingsSaved can decide whether saved settings call for a restart. Library opening lines
 * are parsed once and cached per entry for the reply picker. Closing confirms only user closes,
 * then leaves the net game, stops the engine and disposes the engine host.
 */
using Chess.Core;
using Chess.Data;
using Chess.Engine;

namespace Chess.UI;

/// <summary>主窗口：顶栏放按钮和开关，左侧竖向导航角标。
/// 不用 MDI。窗口只负责总调度，各功能自成一页。</summary>
internal sealed class MainForm : Form
{
    private readonly ChessDb _db;
    private readonly AppSettings _settings;
    private readonly EngineHost _engines;

    private readonly PlayPage _play;
    private readonly RecordsPage _records;
    private readonly LibraryPage _openings, _classics, _traps, _endgames, _mates;
    private readonly FamousPage _famous;
    private readonly SetupPage _setup;
    private readonly SettingsPage _settingsPage;
    private readonly NetPlayPage _netPage;
    private readonly Panel _host;

    /// <summary>
    /// Pairs each sidebar button with the page it shows; ShowPage and SyncToolbar walk it to set
    /// the highlight. Both the human-play and computer-play buttons map to the play page, so the
    /// highlight there comes from PlayNav rather than from the page.
    /// </summary>
    private readonly List<(IconButton Button, Control Page)> _nav = new();
    private readonly IconButton _navPlay, _navAi, _navNet;
    private readonly IconButton _startButton;
    private readonly ToggleSwitch _analysisToggle = new("棋局分析"), _hintToggle = new("显示着法"), _computerRed = new("电脑红方"), _computerBlack = new("电脑黑方"), _announceToggle = new("语音播报"), _soundToggle = new("声音");
    /// <summary>
    /// The page and nav button that were showing when settings was entered from another page; the
    /// settings back action returns there, or to the play page while this is null.
    /// </summary>
    private (Control Page, IconButton Nav)? _beforeSettings;
    /// <summary>上一次真正开起来的人机局 —— （人执的一方、自选开局名、开局id、当时那盘棋）。
    /// 还没开过人机局时为 null。</summary>
    private (int Side, string Label, long Id, Game Game)? _aiStarted;

    public MainForm(ChessDb db, AppSettings settings)
    {
        _db = db;
        // 负局的反省记在库的旁边
        LossMemory.Load(Path.Combine(Path.GetDirectoryName(db.FilePath)!, "ai-memory.tsv"));
        _settings = settings;
        // Built from the settings and shared with the play page; OnFormClosing disposes it after
        // the engine is stopped.
        _engines = new EngineHost(settings);

        // WinForms scaling is off; sizes below are scaled through Theme.S instead.
        AutoScaleMode = AutoScaleMode.None;
        Text = AppInfo.Title;
        Icon = AppIcon.Create();
        Font = Theme.Font(10f);
        BackColor = Theme.Window;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = Theme.S(1180, 760);
        // 窗口大小按工作区裁剪，不超出屏幕。
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, Theme.S(1760), Theme.S(1040));
        // Each dimension is clipped separately: with a working area 1600 wide and Theme.S(1760)
        // larger, the width becomes 1600 while the height keeps its own limit. The minimum width
        // computed later can still widen it.
        Size = new Size(Math.Min(Theme.S(1760), area.Width), Math.Min(Theme.S(1040), area.Height));

        _play = new PlayPage(settings, _engines);
        _records = new RecordsPage(db);
        // Library pages get a callback instead of a Game, so each call reads whatever game the
        // play page holds at that moment.
        _openings = new LibraryPage(db, LibraryKind.Opening, () => _play.Game);
        _classics = new LibraryPage(db, LibraryKind.Classic, () => _play.Game);
        _traps = new LibraryPage(db, LibraryKind.Trap, () => _play.Game);
        _endgames = new LibraryPage(db, LibraryKind.Endgame, () => _play.Game);
        _mates = new LibraryPage(db, LibraryKind.Mate, () => _play.Game);
        _famous = new FamousPage(db, () => _play.Game);
        _setup = new SetupPage(db, () => _play.Game.Position);
        _settingsPage = new SettingsPage(db, settings);
        _netPage = new NetPlayPage(db, settings);

        // 内容区：同一时刻只露一个页面
        _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window, Padding = Theme.S(16, 6, 16, 14) };
        // All pages start hidden; ShowPage later makes exactly one visible. The sidebar order
        // comes from the Nav calls below, not from this array.
        foreach (var page in new Control[] { _play, _netPage, _records, _openings, _classics, _famous, _endgames, _traps, _mates, _setup, _settingsPage })
        {
            page.Visible = false;
            _host.Controls.Add(page);
        }

        // 左侧竖向导航角标
        var sidebar = new Panel { Dock = DockStyle.Left, Width = Theme.S(250), BackColor = Theme.Nav, Padding = Theme.S(10, 0, 10, 10) };
        var navList = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Nav, Padding = Theme.S(0, 8, 0, 0) };
        // Kept as locals so event handlers further down can capture them.
        IconButton navNet, navRecords, navSettings;
        // These two buttons pass their own click action, so clicking them does more than show the
        // page: one switches off computer sides, the other starts or resumes a computer game.
        _navPlay = Nav("\uE80A", "人人对弈", _play, () => EnterHumanGame());
        _navAi = Nav("\uE99A", "人机对战", _play, StartAiGame);
        _navNet = navNet = Nav("\uE774", "网络棋战", _netPage);
        Nav("\uE70F", "棋盘摆谱", _setup);
        navRecords = Nav("\uE8A5", "棋谱修炼", _records);
        Nav("\uE8F1", "开局布阵", _openings);
        Nav("\uE7BC", "古谱功法", _classics);
        Nav("\uE734", "经典名局", _famous);
        Nav("\uEA86", "残局破阵", _endgames);
        Nav("\uE945", "飞刀陷阱", _traps);
        Nav("\uF272", "基本杀法", _mates);
        navSettings = Nav("\uE713", "设置", _settingsPage);
        // The Fill list is added before the Top header; WinForms docks later-added controls first,
        // so the header claims the top edge and the list fills what remains.
        sidebar.Controls.Add(navList);
        sidebar.Controls.Add(new LogoHeader { Dock = DockStyle.Top, BackColor = Theme.Nav });
        var sideline = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Border };

        // 顶栏：先按钮、后一组开关、最后帮助/关于/退出。
        var topBar = new Panel { Dock = DockStyle.Top, Height = Theme.S(74), BackColor = Theme.Window, Padding = Theme.S(16, 14, 16, 10) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Window };
        var utility = new FlowLayoutPanel { Dock = DockStyle.Right, WrapContents = false, BackColor = Theme.Window, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        // Shows the play page before starting; SyncToolbar keeps this button's Enabled in step
        // with CanStartGame.
        _startButton = Tool(actions, "\uE768", "开始对局", () => { ShowPlay(); _play.StartGame(); }, ButtonKind.Success);
        Tool(actions, "\uE74E", "保存对局", () => SaveGame(), ButtonKind.Toolbar);
        Tool(actions, "\uE70F", "棋局调整", AdjustPosition, ButtonKind.Primary);
        // The four engine toggles follow the three buttons in the same left-to-right flow.
        foreach (var toggle in new[] { _analysisToggle, _hintToggle, _computerRed, _computerBlack })
        {
            toggle.Height = Theme.S(48);
            toggle.Margin = new Padding(0, 0, Theme.S(16), 0); actions.Controls.Add(toggle);
        }
        _analysisToggle.Margin = new Padding(Theme.S(14), 0, Theme.S(16), 0);
        _analysisToggle.CheckedChanged += (_, _) => { ShowPlay(); _play.SetAnalysis(_analysisToggle.Checked); };
        _hintToggle.CheckedChanged += (_, _) => { ShowPlay(); _play.SetHint(_hintToggle.Checked); };
        // Each computer toggle changes only its own side and passes the other side's current value
        // from the play page unchanged.
        _computerRed.CheckedChanged += (_, _) => { _play.SetComputerSides(_computerRed.Checked, _play.ComputerBlack); ShowPlay(); };
        _computerBlack.CheckedChanged += (_, _) => { _play.SetComputerSides(_play.ComputerRed, _computerBlack.Checked); ShowPlay(); };
        // 顶栏右侧：两路播报开关 + 帮助、关于、退出
        var tips = new ToolTip();
        var help = NavIcon("\uE897", "帮助", () => ShowHelp());
        var about = NavIcon("\uE946", "关于", ShowAbout);
        var exit = NavIcon("\uE7E8", "退出", Close);
        exit.GlyphColor = Theme.Red;
        _soundToggle.Height = Theme.S(48);
        _soundToggle.Margin = new Padding(0, 0, Theme.S(16), 0);
        // The switch shows on when not muted; SetSilently sets it without running the save handler
        // below.
        _soundToggle.SetSilently(!_settings.Muted);
        // Each flip of either switch writes the setting and saves to the database immediately.
        _soundToggle.CheckedChanged += (_, _) => { _settings.Muted = !_soundToggle.Checked; _settings.Save(_db); };
        _announceToggle.Height = Theme.S(48);
        _announceToggle.Margin = new Padding(0, 0, Theme.S(16), 0);
        _announceToggle.SetSilently(_settings.AnnounceMoves);
        _announceToggle.CheckedChanged += (_, _) => { _settings.AnnounceMoves = _announceToggle.Checked; _settings.Save(_db); };
        // Flow order gives announce, sound, help, about, exit from left to right.
        utility.Controls.Add(_announceToggle);
        utility.Controls.Add(_soundToggle);
        utility.Controls.Add(help);
        utility.Controls.Add(about);
        utility.Controls.Add(exit);
        topBar.Controls.Add(actions);
        topBar.Controls.Add(utility);
        // Sums each control's current width plus horizontal margins in both flow panels, so the
        // minimum window width keeps every button and toggle on one row.
        var toolbarNaturalWidth = actions.Controls.Cast<Control>().Sum(c => c.Width + c.Margin.Horizontal) +
            utility.Controls.Cast<Control>().Sum(c => c.Width + c.Margin.Horizontal);
        // The top bar's horizontal padding plus a scaled slack of 12.
        var chrome = topBar.Padding.Horizontal + Theme.S(12);
        // Converts the needed client width into an outer window width including borders; the zero
        // height is ignored because only Width is taken.
        var minWidth = SizeFromClientSize(new Size(sidebar.Width + sideline.Width + toolbarNaturalWidth + chrome, 0)).Width;
        // Math.Max means the minimum only grows: the toolbar measurement can raise the theme
        // minimum but never lower it.
        MinimumSize = new Size(Math.Max(MinimumSize.Width, minWidth), MinimumSize.Height);
        if (Width < MinimumSize.Width) Width = MinimumSize.Width;

        // Docking order: the sidebar (added last) takes the far left, the one-pixel sideline sits
        // beside it, the top bar spans the remaining width, and the host fills the rest.
        Controls.Add(_host);
        Controls.Add(topBar);
        Controls.Add(sideline);
        Controls.Add(sidebar);

        _play.ModesChanged += (_, _) => SyncToolbar();
        _play.StartStateChanged += SyncToolbar;
        _play.NewGameRequested += () => NewGame();
        // Every open handler first calls ConfirmLeaveNet and stops on false, so a load never
        // replaces a net game the user chose to keep.
        _records.OpenRequested += game => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game); ShowPlay(); };
        foreach (var page in new[] { _openings })
            page.OpenRequested += (game, toEnd) => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game, toEnd); ShowPlay(); };
        // The endgame, trap, classic and famous handlers differ only in the board style passed,
        // and all of them switch analysis on after loading.
        _endgames.OpenRequested += (game, toEnd) => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game, toEnd, null, true); _play.SetAnalysis(true); ShowPlay(); };
        _traps.OpenRequested += (game, toEnd) => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game, toEnd, BoardStyle.Metal, true); _play.SetAnalysis(true); ShowPlay(); };
        _classics.OpenRequested += (game, toEnd) => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game, toEnd, BoardStyle.Leather, true); _play.SetAnalysis(true); ShowPlay(); };
        _famous.OpenRequested += (game, toEnd) => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game, toEnd, BoardStyle.Bamboo, true); _play.SetAnalysis(true); ShowPlay(); };
        // 残局和杀法的「开始练习」：直接摆上它的局面开练
        foreach (var page in new[] { _endgames, _mates })
            page.PracticeRequested += (fen, title, library) => { if (!_play.ConfirmLeaveNet()) return; _play.StartPractice(fen, title, library); ShowPlay(); };
        _mates.OpenRequested += (game, toEnd) => { if (!_play.ConfirmLeaveNet()) return; _play.LoadGame(game, toEnd, null, true); _play.SetAnalysis(true); ShowPlay(); };
        // Jumps to the records page with its own sidebar button highlighted.
        _mates.ShowRecordsRequested += () => ShowPage(_records, navRecords);
        // 开局库/陷阱库的「和它下一盘」：电脑照谱行棋，开一盘新的人机局。
        foreach (var page in new[] { _openings, _traps })
            page.AiOpeningRequested += id => StartAiWithOpening(id);
        _play.AiOpeningPickRequested += () => PickAiOpening();
        // The play page calls this when the computer, playing black, is to make its first reply
        // after red's opening; a null result leaves the engine to think.
        _play.ReplyPicker = game => PickReply(game);
        // Re-reads the setting on each call, so an edited or deleted library entry yields the
        // current line or null.
        _play.RedOpeningProvider = () => AiOpening(_db, _settings.AiOpening);
        _settingsPage.SettingsChanged += SyncAiOpening;
        // Run once at startup as well, so the play page shows the chosen opening before any
        // settings change.
        SyncAiOpening();
        _setup.StartRequested += (fen, mode) => { if (!_play.ConfirmLeaveNet()) return; _play.StartFromPosition(fen, mode); ShowPlay(); };
        _play.SetupFenProvider = SetupFen;
        _play.SavedPositionsProvider = () => SavedPositions.List(_db);
        _setup.SavedPositionsChanged += () => _netPage.ReloadStarts();
        // Both checks short-circuit: if the user keeps the net game, the discard prompt is never
        // shown.
        _netPage.CanStart = () => _play.ConfirmLeaveNet() && ConfirmDiscard();
        _netPage.GameReady += setup => { _play.StartNetGame(setup); ShowPlay(); };
        _netPage.BoardStyleChanged += () => _play.ApplySettings();
        // 房主建了房就停在等待提示上
        _netPage.RoomWaiting += (title, code) => { _play.ShowLobbyWaiting(title, code, () => _netPage.CancelWaiting("已取消房间。")); ShowPlay(); };
        _netPage.Connected += lobby => { _play.EnterLobby(lobby); ShowPlay(); };
        // Acts only while the play page is showing the lobby; otherwise the net page stays where
        // it is.
        _netPage.WaitFailed += message => { if (_play.InLobby) { _play.ExitLobby(); ShowPage(_netPage, navNet); } };
        _play.LobbyEnded += (reason, error) => { _netPage.ShowStatus(reason, error); ShowPage(_netPage, navNet); };
        _settingsPage.SettingsChanged += _play.ApplySettings;
        _netPage.EditProfileRequested += () => ShowPage(_settingsPage, navSettings);
        _netPage.CanReturn = () => _play.IsNetGame;
        // PlayNav highlights the net button here because the play page is in a net game.
        _netPage.ReturnRequested += () => ShowPage(_play, PlayNav);
        _netPage.TimerChanged += _play.OnNetTimerEdited;
        _play.LobbyStartAdjusted += fen => _netPage.UseStart(fen, "摆谱局面", announce: false);
        foreach (var page in new[] { _endgames, _mates })
            page.NetPlayRequested += (fen, name) => { _netPage.UseStart(fen, name, announce: true); ShowPage(_netPage, navNet); };
        _settingsPage.EngineChanged += _play.EngineSettingsChanged;
        _settingsPage.BackRequested += saved =>
        {
            var back = _beforeSettings ?? (_play, PlayNav);
            // When returning to the play page, the nav button is recomputed by PlayNav, because
            // the game mode may have changed while settings were open.
            ShowPage(back.Page, back.Page == _play ? PlayNav : back.Nav);
            // Only after an actual save do we check whether a running computer game should
            // restart.
            if (saved) AfterSettingsSaved();
        };
        _play.SettingsEdited += () => _settings.Save(_db);

        ShowPage(_play, _navPlay);
        SyncToolbar();

        // Creates a sidebar button, registers it in _nav and the list, and either runs the given
        // action or shows its page on click.
        IconButton Nav(string glyph, string text, Control page, Action? onClick = null)
        {
            var button = new IconButton(glyph, text, ButtonKind.Nav) { Width = Theme.S(230), Height = Theme.S(54), Margin = new Padding(0, 0, 0, Theme.S(4)) };
            button.Click += (_, _) => { if (onClick != null) onClick(); else ShowPage(page, button); };
            _nav.Add((button, page));
            navList.Controls.Add(button);
            return button;
        }

        // Icon-only square buttons for the top bar's right side. They are not added to _nav, so
        // highlight logic never touches them.
        IconButton NavIcon(string glyph, string tip, Action click)
        {
            var button = new IconButton(glyph, "", ButtonKind.Nav) { Height = Theme.S(48), Width = Theme.S(48), Font = Theme.Font(10.5f) };
            button.Click += (_, _) => click();
            tips.SetToolTip(button, tip);
            return button;
        }
    }

    /// <summary>
    /// Buttons are appended to the panel in call order, which sets their left-to-right order;
    /// internal static so other forms can build toolbar buttons the same way.
    /// </summary>
    internal static IconButton Tool(FlowLayoutPanel panel, string glyph, string text, Action click, ButtonKind kind = ButtonKind.Toolbar)
    {
        var button = new IconButton(glyph, text, kind) { Height = Theme.S(48), Margin = new Padding(0, 0, Theme.S(10), 0) }.FitWidth(100);
        button.Click += (_, _) => click();
        panel.Controls.Add(button);
        return button;
    }

    private void ShowPage(Control page, IconButton navButton)
    {
        // Captured before anything changes, because the checks below depend on whether settings
        // was showing beforehand.
        var wasSettings = _settingsPage.Visible;
        // Leaving settings needs its ConfirmLeave; a false answer aborts the whole switch with
        // nothing changed.
        if (wasSettings && page != _settingsPage && !_settingsPage.ConfirmLeave()) return;
        // Records the return point only on entry from another page, so showing settings again
        // while it is open does not overwrite it. Falls back to the play page and its button when
        // nothing is visible or selected.
        if (page == _settingsPage && !wasSettings)
            _beforeSettings = (_host.Controls.Cast<Control>().FirstOrDefault(c => c.Visible) ?? _play,
                _nav.FirstOrDefault(n => n.Button.Selected).Button ?? _navPlay);
        foreach (var (button, _) in _nav) button.Selected = button == navButton;
        // Exactly one page in the host stays visible.
        foreach (Control c in _host.Controls) c.Visible = c == page;
        // May re-highlight the sidebar via PlayNav if the play page is the one shown.
        SyncToolbar();
        if (page == _records) _records.Reload();
        // Settings values are reloaded only on entry from another page, so repeated ShowPage calls
        // while settings is open keep its edits.
        if (page == _settingsPage && !wasSettings) _settingsPage.RefreshValues();
        if (page == _netPage) _netPage.LoadValues();
        page.Focus();
    }

    /// <summary>对弈页没露出来就切过去。</summary>
    private void ShowPlay()
    {
        // Skips ShowPage when the play page is already visible, so its refresh steps do not run
        // again.
        if (!_play.Visible) ShowPage(_play, PlayNav);
    }

    /// <summary>对弈页对应亮哪个侧栏键：联网局 → 网络棋战，有电脑一方 → 人机对战，否则人人对弈。</summary>
    private IconButton PlayNav => _play.IsNetGame || _play.InLobby ? _navNet : _play.ComputerRed || _play.ComputerBlack ? _navAi : _navPlay;

    /// <summary>点「人人对弈」：在人机对战里就把电脑两方都关掉，这盘棋接着人人走。</summary>
    private void EnterHumanGame()
    {
        // In a net game or the lobby the computer sides are left as they are and only the page is
        // shown.
        if (!_play.IsNetGame && !_play.InLobby && (_play.ComputerRed || _play.ComputerBlack))
            _play.SetComputerSides(false, false);
        ShowPage(_play, PlayNav);
    }

    /// <summary>测试用：当前亮着的侧栏键。</summary>
    internal string SelectedNavForTest => _nav.First(n => n.Button.Selected).Button.Text;
    /// <summary>
    /// Invokes the protected Control.OnClick via reflection so the Click handlers run as on a real
    /// click; First throws if no button has that text.
    /// </summary>
    internal void ClickNavForTest(string text)
        => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(_nav.First(n => n.Button.Text == text).Button, new object[] { EventArgs.Empty });

    /// <summary>测试用：拨两个电脑开关，等价于用户点开。</summary>
    internal void SetComputerForTest(bool red, bool black) { _computerRed.Checked = red; _computerBlack.Checked = black; }
    internal PlayPage PlayForTest => _play;
    internal SettingsPage SettingsForTest => _settingsPage;
    internal AppSettings SettingsValuesForTest => _settings;

    /// <summary>按当前页面/电脑一方把顶栏开关拨对（不触发联动）。</summary>
    private void SyncToolbar()
    {
        // The play page's mode can change while it is visible (for example, a computer side
        // toggled), so the highlight is recomputed here too.
        if (_play.Visible) foreach (var (button, _) in _nav) button.Selected = button == PlayNav;
        // Net games and the net page force every engine toggle off and disabled, whatever the play
        // page holds.
        var noEngine = _play.IsNetGame || _netPage.Visible;   // 网络棋战不接引擎
        _computerRed.SetSilently(_play.ComputerRed && !noEngine);
        _computerBlack.SetSilently(_play.ComputerBlack && !noEngine);
        _analysisToggle.SetSilently(_play.AnalysisOn && !noEngine);
        _hintToggle.SetSilently(_play.HintOn && !noEngine);
        foreach (var toggle in new[] { _analysisToggle, _hintToggle, _computerRed, _computerBlack }) toggle.Enabled = !noEngine;
        // 看谱模式下电脑开关也不能拨
        _computerRed.Enabled = _computerBlack.Enabled = !noEngine && !_play.ViewMode;
        // Enabled is touched and the button repainted only when the value actually changes.
        if (_startButton.Enabled != _play.CanStartGame) { _startButton.Enabled = _play.CanStartGame; _startButton.Invalidate(); }
    }

    private bool ConfirmDiscard()
    {
        // An unmodified game needs no prompt.
        if (!_play.Game.IsModifiedSinceSave) return true;
        return PaperBox.Ask(this, "新局", "当前对局有未保存的改动，放弃并开始新对局？", "开始新对局", "取消");
    }

    private void NewGame()
    {
        // With any computer side set, the time dialog is skipped; StartAiGame does its own net and
        // discard prompts.
        if (_play.ComputerRed || _play.ComputerBlack)   // 人机对战：按人机设置重开一局
        {
            StartAiGame(restart: true);
            return;
        }
        if (!_play.ConfirmLeaveNet() || !ConfirmDiscard()) return;
        // SetupFen is null when the setup page holds the standard start with red to move.
        using var dialog = new NewGameTimeDialog(_settings, SetupFen(), SavedPositions.List(_db));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Settings are saved and pushed to the settings page and play page before the new game
        // starts from the chosen FEN.
        dialog.ApplyTo(_settings);
        _settings.Save(_db);
        _settingsPage.RefreshValues();
        _play.ApplySettings();
        _play.NewGame(dialog.StartFen);
        ShowPage(_play, _navPlay);
    }

    /// <summary>按保存的人机设置起一盘人机局（侧栏「人机对战」点的就是这个）；
    /// 已经在人机局里就只切过去。</summary>
    private void StartAiGame() => StartAiGame(restart: false, confirm: true);

    /// <summary>restart：现在就开一盘；否则已在人机局里就只切到对弈页。
    /// confirm：要不要先问未保存提示。
    /// opening：给的话就照谱开下（「和它下一盘」），不给就按设置里的开局选择。</summary>
    private void StartAiGame(bool restart, bool confirm = true, (string Label, Game Game)? opening = null)
    {
        // Without restart, an already running computer game is just brought to front.
        if (!restart && InAiGame) { ShowPage(_play, _navAi); return; }
        // && binds tighter than ||, so confirm false skips only the discard prompt; the net-game
        // prompt always runs.
        if (!_play.ConfirmLeaveNet() || confirm && !ConfirmDiscard()) return;
        // Applied first so the new game uses the saved settings.
        _play.ApplySettings();
        // Only fills in when the caller gave no opening; SettingsOpening is null unless the human
        // plays black.
        opening ??= SettingsOpening();
        // 照开局谱开时用谱的起始局面，否则用自选开局
        var start = opening is { } line && _settings.AiUseOpenings ? (line.Game.IsStandardStart ? null : line.Game.StartFen) : AiStartFen();
        // Side values other than 1 become 0.
        _play.StartAiGame(_settings.AiHumanSide == 1 ? 1 : 0, start, opening);
        var (label, openingId) = AiStartKey();                   // 记下来，电脑设置点「保存」时才知道变没变
        // Stores the Game object itself; AfterSettingsSaved compares references to tell whether
        // this is still the same game.
        _aiStarted = (_settings.AiHumanSide, label, openingId, _play.Game);
        ShowPage(_play, _navAi);
    }

    /// <summary>设置里那套开局谱（没选 / 谱没了 → null）；只在电脑执红时有用。</summary>
    private (string Label, Game Game)? SettingsOpening()
        => _settings.AiHumanSide == 1 ? AiOpening(_db, _settings.AiOpening) : null;

    /// <summary>这盘人机局实际照哪套开局开——点「保存」时拿它和当前设置比，没变就不重开。
    /// 照开局谱开时是（""、开局id），否则是（自选开局名或 ""、0）。</summary>
    private (string Label, long OpeningId) AiStartKey()
    {
        // Example: AiUseOpenings on with entry 42 still valid gives ("", 42); otherwise a custom
        // start that still resolves gives (AiStart, 0), and anything else gives ("", 0).
        return _settings.AiUseOpenings && SettingsOpening() != null
            ? ("", _settings.AiOpening)
            : (AiStartFen() == null ? "" : _settings.AiStart, 0);
    }

    /// <summary>开局库/陷阱库里这条谱的名字和解析出的棋局；id 无效、不是开局或陷阱、谱解析不了 → null。</summary>
    internal static (string Label, Game Game)? AiOpening(ChessDb db, long id)
    {
        // Ids of zero or less mean "none chosen".
        if (id <= 0) return null;
        var entry = db.GetLibraryEntry(id);
        if (entry == null || entry.Kind is not (LibraryKind.Opening or LibraryKind.Trap)) return null;
        // Only FormatException is caught; anything else from Pgn.Read propagates.
        try { return (entry.Name, Pgn.Read(entry.Pgn)); }
        catch (FormatException) { return null; }
    }

    /// <summary>开局库/陷阱库的「和它下一盘」。先问电脑执哪方，选定后写进人机设置，
    /// 再照这条谱开一盘新的人机局。</summary>
    private void StartAiWithOpening(long id)
    {
        // The pattern binds the non-null tuple; a null result returns at once.
        if (AiOpening(_db, id) is not { } opening) return;   // 谱被删掉了或解析不了：什么都不做
        // The preselected button follows the current setting: human side 1 preselects "computer
        // plays red", index 0.
        var choice = PaperBox.Show(this, "人机对战",
            "电脑照「" + opening.Label + "」的谱走，你走出谱以后电脑自己想。电脑执哪方？",
            ["电脑执红（我执黑）", "电脑执黑（我执红）", "取消"], _settings.AiHumanSide == 1 ? 0 : 1, 2);
        // 这里已经问过未保存的棋——后面 StartAiGame 不再问一遍
        if (choice is not (0 or 1) || !_play.ConfirmLeaveNet() || !ConfirmDiscard()) return;
        _settings.AiHumanSide = choice == 0 ? 1 : 0;         // 选了电脑执红，人就执黑
        _settings.AiUseOpenings = true;                      // 只有「电脑执红」时开局选择才在开局里发挥作用，
        // Only the computer-red choice stores this line as the red opening.
        if (choice == 0) _settings.AiOpening = id;           // 电脑执黑的开局仍是人机设置里的东西
        _settings.Save(_db);
        _settingsPage.RefreshValues();
        _play.ApplySettings();
        SyncAiOpening();
        // The parsed line is passed explicitly; otherwise StartAiGame would read SettingsOpening,
        // which is null when the computer plays black.
        StartAiGame(restart: true, confirm: false, opening);
    }

    /// <summary>选「先手开局」：选定就立刻写进设置。电脑执红时，还没开始的人机局就按新谱重开；
    /// 已经开始的局不动，提示一句。</summary>
    private void PickAiOpening()
    {
        using var picker = new OpeningPickDialog(_db, _settings.AiOpening);
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        // A cleared selection stores 0, meaning no opening.
        _settings.AiOpening = picker.Selected?.Id ?? 0;
        _settings.Save(_db);
        _settingsPage.RefreshValues();
        SyncAiOpening();
        if (!InAiGame) return;   // 不在人机局里就留给下一盘
        // A computer playing black does not use the red opening, so the running game is left
        // alone.
        if (!_play.ComputerRed)
        {
            PaperBox.Tell(this, "先手开局", "先手开局在电脑执红（或电脑自战）时用。现在电脑执黑：勾上“后手开局选择”，红方走完开局后给电脑挑应对。", "知道了");
            return;
        }
        // A game with no play yet is restarted at once without the discard prompt.
        if (_play.AiGameNotStarted)
        {
            StartAiGame(restart: true, confirm: false);
            return;
        }
        PaperBox.Tell(this, "先手开局", "这一局已经开始了，下一局（点“新局”）起电脑按新选的先手开局走。", "知道了");
    }

    /// <summary>红方走完开局，该电脑（执黑）走第一步了：让人挑电脑接哪一招。
    /// 候选 = 开局库/陷阱库里那些走到这个局面、往下还有着法的开局；
    /// 一条都没有 → null，照常让电脑自己算。</summary>
    private (string Label, Game Game)? PickReply(Game game)
    {
        // With no candidate, returning null leaves the engine to choose its own reply.
        var candidates = ReplyCandidates(_db, game);
        if (candidates.Count == 0) return null;

        // The moves played so far, space-separated from the first move, shown as context in the
        // dialog.
        var playedLine = string.Join(" ", PathTo(game.Current).Select(n => n.Notation));
        // Total entries in both libraries, passed to the dialog alongside the candidates.
        var libCount = _db.GetLibrary(LibraryKind.Opening).Count + _db.GetLibrary(LibraryKind.Trap).Count;
        using var dialog = new OpeningPickDialog(playedLine,
            candidates.Select(c => (c.Entry, c.Notation)).ToList(), libCount);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Selected is not { } entry) return null;
        // Finds the candidate by the chosen entry's id to return its parsed line.
        return candidates.First(c => c.Entry.Id == entry.Id) is var hit ? (hit.Entry.Name, hit.Game) : null;
    }

    /// <summary>开局库+陷阱库里所有「走到当前局面、且往下还有着法」的开局：（本身, 解析过的谱, 它下一步走什么）。
    /// 解析过的谱缓存起来，不用每次都重新解析。</summary>
    internal static List<(LibraryEntry Entry, Game Game, string Notation)> ReplyCandidates(ChessDb db, Game game)
    {
        var candidates = new List<(LibraryEntry, Game, string)>();
        // Scans openings then traps, so each library entry is checked once per call.
        foreach (var entry in db.GetLibrary(LibraryKind.Opening).Concat(db.GetLibrary(LibraryKind.Trap)))
        {
            var line = ParsedLine(entry);
            if (line == null) continue;
            // Matches the game's current move to a node of this line; a candidate needs a node
            // that still has a continuation, and the first child's notation is the suggested
            // reply.
            var node = ScriptedOpening.Follow(line, game, game.Current);
            if (node is { Children.Count: > 0 })
                candidates.Add((entry, line, node.Children[0].Notation));
        }
        return candidates;
    }

    /// <summary>解析过的开局谱。按 id 记住、连 pgn 一起比 —— 谱改了就对不上了，照新的重来。</summary>
    private static readonly Dictionary<long, (string Pgn, Game? Line)> LineCache = new();

    private static Game? ParsedLine(LibraryEntry entry)
    {
        // A hit counts only when the stored text still equals the entry's text; edited text is
        // parsed again.
        if (LineCache.TryGetValue(entry.Id, out var hit) && hit.Pgn == entry.Pgn) return hit.Line;
        Game? line;
        try { line = Pgn.Read(entry.Pgn); }
        catch (FormatException) { line = null; }   // 谱坏了 → 这条开局忽略
        // Failures are cached as null too, so a broken line is not reparsed until its text
        // changes.
        LineCache[entry.Id] = (entry.Pgn, line);
        return line;
    }

    private static IEnumerable<MoveNode> PathTo(MoveNode node)
    {
        // Pushes the node and its ancestors while a parent exists, so the root itself is left out;
        // the Stack enumerates last-pushed first. Example: root → a → b pushes b, then a, and
        // yields a, b.
        var path = new Stack<MoveNode>();
        for (var n = node; n.Parent != null; n = n.Parent) path.Push(n);
        return path;
    }

    /// <summary>把选定的先手开局告诉对弈页（没选 / 谱没了 → null）。</summary>
    private void SyncAiOpening()
    {
        // A deleted entry gives null, and the play page then shows no opening.
        var entry = _settings.AiOpening > 0 ? _db.GetLibraryEntry(_settings.AiOpening) : null;
        _play.ShowAiOpening(entry != null ? OpeningPickDialog.Describe(entry) : null);
    }

    /// <summary>现在正在进行的对局是不是「人机对战」：联网局 / 大厅 / 看谱时一律不算，
    /// 只有正好一方是电脑才算。</summary>
    private bool InAiGame => !_play.IsNetGame && !_play.InLobby && !_play.ViewMode && _play.ComputerRed != _play.ComputerBlack;

    /// <summary>人机设置里的自选开局：库里名字现在对应的局面（没填 / 谱被删 → null）。</summary>
    private string? AiStartFen() =>
        _settings.AiStart.Length > 0 ? SavedPositions.List(_db).FirstOrDefault(p => p.Display == _settings.AiStart)?.Fen : null;

    /// <summary>人机设置存了盘：正在进行的人机局里人执的一方 / 自选开局 / 开局谱若跟开局时不同，
    /// 问一句后按新设置重开（还没走子就直接重开）。</summary>
    private void AfterSettingsSaved()
    {
        // Never started: side -1 and a null game cannot match, so the next line returns.
        var (side, start, openingId, played) = _aiStarted ?? (-1, "", 0L, (Game?)null);
        // Proceeds only while still in the same computer game that StartAiGame recorded, and only
        // when the side or start key differs from the current settings.
        if (!InAiGame || played != _play.Game || side == _settings.AiHumanSide && (start, openingId) == AiStartKey()) return;
        // A game with no moves restarts without asking; choosing to keep playing leaves the new
        // settings for the next game.
        if (_play.Game.HasMoves && !PaperBox.Ask(this, "人机对战", "执子方、开局或电脑开局改了，按新设置重新开一局吗？\n\n选“接着下”就继续这一局，下次开局再按新设置。", "重新开局", "接着下", false)) return;
        StartAiGame(restart: true, confirm: false);
    }

    private void AdjustPosition()
    {
        // A false result from BeginAdjust means adjustment cannot start, and nothing opens.
        if (!_play.BeginAdjust()) return;
        using var dialog = new PositionAdjustDialog(_db, () => _play.Game.Position, _play.NetAdjustTexts);
        // Saved-position lists are reloaded on change even if the dialog is later cancelled.
        dialog.SavedPositionsChanged += () => { _setup.ReloadSavedPositions(); _netPage.ReloadStarts(); };
        var result = dialog.ShowDialog(this);
        // Any result other than OK with a FEN cancels, so the play page always leaves adjust mode.
        if (result == DialogResult.OK && dialog.Fen != null)
        {
            _play.ContinueFromAdjust(dialog.Fen, dialog.Mode);
            ShowPage(_play, PlayNav);
        }
        else
        {
            _play.CancelAdjust();
            ShowPlay();
        }
    }

    /// <summary>摆谱页的局面：合法、且不是标准开局红先时才带过去。</summary>
    private string? SetupFen()
    {
        var fen = _setup.ValidFen;
        // Compares the board field and side-to-move field with the standard start. Example: the
        // standard board with "b" to move is returned; with "w" it gives null.
        return fen != null && (fen.Split(' ')[0] != Position.StartFen.Split(' ')[0] || fen.Split(' ')[1] != "w") ? fen : null;
    }

    private bool SaveGame()
    {
        var game = _play.Game;
        using var dialog = new SaveGameDialog(game, _play.SuggestedResult);
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        // Headers are set before Pgn.Write so the written text includes them.
        game.Headers["Event"] = dialog.GameTitle;
        game.Headers["Red"] = dialog.Red;
        game.Headers["Black"] = dialog.Black;
        game.Headers["Result"] = dialog.Result;
        // An existing date is kept; a new one uses local time as yyyy.MM.dd.
        if (!game.Headers.ContainsKey("Date")) game.Headers["Date"] = DateTime.Now.ToString("yyyy.MM.dd");
        var pgn = Pgn.Write(game);
        var iccs = game.MainLineIccs();

        // A game already in the database is updated in place; otherwise it is inserted and its new
        // id stored, so the next save updates it.
        if (game.DbId is { } id)
        {
            _db.UpdateGame(id, dialog.GameTitle, dialog.Red, dialog.Black, dialog.Result, iccs, pgn);
        }
        else
        {
            game.DbId = _db.InsertGame(dialog.GameTitle, dialog.Red, dialog.Black, dialog.Result, iccs, pgn,
                _play.ComputerRed || _play.ComputerBlack ? 1 : 0);
        }
        game.SavedPgn = pgn;
        _records.Reload();
        // ConfirmExit uses the result: a cancelled save dialog keeps the program open.
        return true;
    }

    private void ShowHelp()
    {
        using var dialog = new HelpDialog();
        dialog.ShowDialog(this);
    }

    private void ShowAbout()
    {
        using var dialog = new AboutDialog(_engines.Current.Name);
        dialog.ShowDialog(this);
    }

    private bool ConfirmExit()
    {
        // Pending settings edits can veto the exit.
        if (_settingsPage.Visible && !_settingsPage.ConfirmLeave()) return false;
        if (_play.Game.IsModifiedSinceSave)
        {
            // Button 0 is the default. Saving exits only if the save went through; "exit directly"
            // exits, and any other answer stays.
            return PaperBox.Show(this, "退出", "当前对局有未保存的改动，要先保存吗？",
                ["保存后退出", "直接退出", "返回程序"], 0) switch
            {
                0 => SaveGame(),
                1 => true,
                _ => false,
            };
        }
        // Even an unmodified game asks once before exiting.
        return PaperBox.Ask(this, "退出", "确定退出 AZ中国象棋？", "退出", "返回程序");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are confirmed; other close reasons skip the prompt but still
        // run the shutdown steps. The net game is left and the engine stopped before the host that
        // owns the engines is disposed.
        if (e.CloseReason == CloseReason.UserClosing && !ConfirmExit()) { e.Cancel = true; return; }
        _play.ApplyPendingLevelUp();
        _play.LeaveNetGame();
        _play.StopEngine();
        _engines.Dispose();
        base.OnFormClosing(e);
    }
}
