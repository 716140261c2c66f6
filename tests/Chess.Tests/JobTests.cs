/*
 * Drives whole user tasks through MainForm. The tasks are starting up, two-player moves and
 * take-back, playing the computer, hints, adjusting the position, saving and reopening games,
 * ranked variations, preview, review, and a two-window LAN game over loopback. Every window is
 * made and used on one STA thread fed from a queue: OnUiThread hands work to that thread and
 * waits, and WithMain builds a fresh database and MainForm there for each test. Tests wait for
 * asynchronous work with Pump, and they reach the protected control handlers through reflection to
 * simulate clicks and Enter.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using Chess.Core;
using Chess.Data;
using Chess.Net;
using Chess.UI;

namespace Chess.Tests;

/// <summary>One test per job, driven through MainForm on a database in a temporary folder.</summary>
public partial class JobTests
{
    // Mono's Windows Forms delivers posted callbacks (awaits, BeginInvoke) on the thread that made the
    // first control, while xunit may run each test on another pool thread: every window lives here.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> UiQueue = [];
    /// <summary>
    /// The thread is started once, when the class is first used, and runs as a background thread,
    /// so it does not keep the process alive after the tests end.
    /// </summary>
    static readonly Thread UiThread = StartUiThread();

    static Thread StartUiThread()
    {
        // Runs queued actions one at a time in order, blocking while the queue is empty. Nothing
        // here completes the queue, so the loop lasts as long as the process.
        var thread = new Thread(() => { foreach (var work in UiQueue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        // Windows Forms expects a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    internal static void OnUiThread(Action body)
    {
        // Code already on the UI thread runs inline. Queuing it and waiting would block that
        // thread on its own work, as the nested WithMain in the LAN test would.
        if (Thread.CurrentThread == UiThread) { body(); return; }
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        // The event is set in finally, so the caller is always released. The exception is rethrown
        // through ExceptionDispatchInfo, which keeps its stack trace, so an assertion fails the
        // calling test instead of ending the UI loop.
        UiQueue.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    static void WithMain(Action<MainForm, ChessDb> body) => OnUiThread(() =>
    {
        // Each test gets a new database under its own GUID folder, seeded the same way as at
        // startup.
        var db = new ChessDb(Path.Combine(Path.GetTempPath(), "chess-jobs-" + Guid.NewGuid().ToString("N"), "chess.db"));
        db.Initialize();
        SeedData.EnsureSeeded(db);
        SavedPositions.EnsureSeeded(db);
        var settings = AppSettings.Load(db);
        // With these settings the tests play no sound, show no report after games, and point
        // network features at loopback port 1.
        settings.Muted = true;
        settings.GameReport = false;
        settings.NetServer = "127.0.0.1:1";
        // The previous answer hook is saved here and restored in finally, so one test's answers do
        // not carry into the next.
        var answer = PaperBox.AnswerForTest;
        // Leaving with an unsaved game answers “直接退出”; every other box takes its first button.
        PaperBox.AnswerForTest = (title, message) => title == "退出" && message.Contains("未保存") ? 1 : 0;
        var form = new MainForm(db, settings);
        try
        {
            form.Show();
            form.PlayForTest.NoThinkDelayForTest = true;
            // DoEvents lets the messages queued by Show run before the body reads the form.
            Application.DoEvents();
            body(form, db);
        }
        finally
        {
            form.Close();
            form.Dispose();
            PaperBox.AnswerForTest = answer;
        }
    });

    static bool Pump(Func<bool> done, int ms = 20000)
    {
        // Polls every 10 ms and pumps messages in between, because await continuations and
        // BeginInvoke callbacks only run through this thread's message loop. It returns one last
        // check, so a condition met right at the deadline still counts.
        for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < ms; Thread.Sleep(10))
            Application.DoEvents();
        return done();
    }

    /// <summary>A file or folder of the repository, found from this source file's place in it.</summary>
    internal static string RepoFile(string name, [CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", name));

    /// <summary>
    /// Walks depth-first, yielding each control before its children. The root itself is not
    /// included.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// OnClick is protected, so reflection calls it directly to raise Click without a real mouse
    /// event.
    /// </summary>
    internal static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    /// <summary>
    /// Calls the protected OnKeyDown with Enter, so key handlers run as if the key were pressed.
    /// </summary>
    internal static void PressEnter(Control control) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [new KeyEventArgs(Keys.Enter)]);

    /// <summary>Enter twice in <paramref name="box"/>, pointed at a server that never answers, connects once.</summary>
    static void EnterTwiceConnectsOnce(NetPlayPage page, TextBox box, Action<string> pointAt)
    {
        // Port 0 lets the system choose a free port. Nothing is accepted until the test does it,
        // so an incoming connection stays pending.
        var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            pointAt("127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            PressEnter(box);
            PressEnter(box);
            // Pending turns true once the first Enter's connection is waiting.
            Assert.True(Pump(silent.Pending, 5000));
            silent.AcceptTcpClient().Close();
            // After that one connection is accepted and closed, no second connection arrives
            // within a second, so the second Enter did not connect again.
            Assert.False(Pump(silent.Pending, 1000));
        }
        finally { page.CancelWaiting("已取消"); silent.Stop(); }
    }

    /// <summary>Clicks a control that opens a modal dialog of type T, letting <paramref name="fill"/> act on it.</summary>
    static void ClickWithDialog<T>(Control control, Action<T> fill) where T : Form
    {
        // The timer is started before the click because the modal dialog blocks Click until it
        // closes. Tick runs inside the modal loop, finds the visible dialog and hands it to fill,
        // which must close it.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault() is not { Visible: true } dialog) return;
            // The timer is stopped first, so a later tick cannot call fill again while it is still
            // running.
            timer.Stop();
            fill(dialog);
        };
        timer.Start();
        Click(control);
    }

    static int Iccs(string move) => Notation.ParseIccs(move);

    /// <summary>The guest takes the host's proposal, both start, and each side plays one move over the wire.</summary>
    static void AgreeStartAndPlayTwoMoves(PlayPage host, PlayPage guest)
    {
        guest.AnswerNetRequest(true);
        // Agreeing to the request connects both sides before either can start.
        Assert.True(Pump(() => host.NetConnected && guest.NetConnected, 10000));
        host.StartGame();
        guest.StartGame();
        Assert.True(Pump(() => host.GameStartedForTest && guest.GameStartedForTest, 10000));
        host.PlayLocalMove(Iccs("h2e2"));
        // Each reply waits until the other side has received the previous move, keeping the two
        // games in step.
        Assert.True(Pump(() => guest.Game.Current.Ply == 1, 10000));
        guest.PlayLocalMove(Iccs("h9g7"));
        Assert.True(Pump(() => host.Game.Current.Ply == 2, 10000));
    }

    [Fact]
    public void Start_OpensMainWindowOnPlayPage() => WithMain((form, db) =>
    {
        // The window opens on the 人人对弈 page at the standard start, with the opening library
        // seeded.
        Assert.Equal("人人对弈", form.SelectedNavForTest);
        Assert.True(form.PlayForTest.Visible);
        Assert.Equal(Position.StartFen, form.PlayForTest.Game.Position.ToFen());
        Assert.NotEmpty(db.GetLibrary(LibraryKind.Opening));
    });

    [Fact]
    public void TwoPeople_PlayMovesAndTakeOneBack() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        play.PlayLocalMove(Iccs("h2e2"));
        play.PlayLocalMove(Iccs("h9g7"));
        Assert.Equal(new[] { "炮二平五", "马8进7" }, play.Game.MainLine().Select(n => n.Notation));
        Assert.True(play.GameStartedForTest);
        // A rook cannot jump its own pawn.
        play.PlayLocalMove(Iccs("a0a5"));
        // The rejected move leaves the ply count at 2.
        Assert.Equal(2, play.Game.Current.Ply);

        // Taking a move back removes one ply, leaving Black to move after 炮二平五.
        play.NetUndoForTest();
        Assert.Equal(new[] { "炮二平五" }, play.Game.MainLine().Select(n => n.Notation));
        Assert.Equal(Piece.Black, play.Game.Position.Side);
    });

    [Fact]
    public void Computer_AnswersWhenItHoldsBlack() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        // With these arguments the computer answers for Black, and the nav switches to 人机对战.
        form.SetComputerForTest(false, true);
        Assert.Equal("人机对战", form.SelectedNavForTest);
        play.PlayLocalMove(Iccs("h2e2"));
        // The computer's reply comes asynchronously, so Pump waits up to its default 20 seconds.
        Assert.True(Pump(() => play.Game.Current.Ply == 2));
        Assert.Equal(Piece.Red, play.Game.Position.Side);
    });

    [Fact]
    public void Hint_ShowsAnArrowForTheSideToMove() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        // Turning the switch on sets HintOn. The hint arrow arrives later and must be a legal
        // move.
        All(form).OfType<ToggleSwitch>().Single(t => t.Text == "显示着法").Checked = true;
        Assert.True(play.HintOn);
        Assert.True(Pump(() => play.BoardHintForTest != 0));
        Assert.True(play.Game.Position.IsLegal(play.BoardHintForTest));
    });

    [Fact]
    public void Adjust_ContinuesFromTheEditedPosition() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        play.PlayLocalMove(Iccs("h2e2"));
        const string fen = "3k5/9/9/9/9/9/9/9/4R4/4K4 w - - 0 1";
        var adjust = All(form).OfType<IconButton>().Single(b => b.Text == "棋局调整");
        // The Success button accepts the setup that LoadForEdit loaded, and the game restarts from
        // that FEN with no moves.
        ClickWithDialog<PositionAdjustDialog>(adjust, dialog =>
        {
            dialog.SetupForTest.LoadForEdit(fen, null);
            Click(All(dialog.SetupForTest).OfType<IconButton>().Single(b => b.Kind == ButtonKind.Success));
        });
        Assert.Equal(fen, play.Game.StartFen);
        Assert.False(play.Game.HasMoves);
        // The rook to d1 checks down the empty d-file. The red king on e0 then covers the e-file
        // by the facing-generals rule, so the move mates and game-over text appears.
        play.PlayLocalMove(Iccs("e1d1"));
        Assert.NotNull(play.GameOverTextForTest);
    });

    [Fact]
    public void SaveGame_ThenRecordsPageListsAndReopensIt() => WithMain((form, db) =>
    {
        var play = form.PlayForTest;
        play.PlayLocalMove(Iccs("h2e2"));
        play.PlayLocalMove(Iccs("h9g7"));
        var save = All(form).OfType<IconButton>().Single(b => b.Text == "保存对局");
        // Setting DialogResult closes the dialog as accepted, which stores one record and gives
        // the game its id.
        ClickWithDialog<SaveGameDialog>(save, dialog => dialog.DialogResult = DialogResult.OK);
        var record = Assert.Single(db.GetGames());
        Assert.Equal(record.Id, play.Game.DbId);

        form.ClickNavForTest("棋谱修炼");
        var records = All(form).OfType<RecordsPage>().Single();
        var grid = All(records).OfType<DataGridView>().Single();
        Assert.Single(grid.Rows.Cast<DataGridViewRow>(), r => !r.IsNewRow);
        grid.CurrentCell = grid.Rows[0].Cells[0];
        // A new game clears the board first, so the click below is seen to load the record.
        form.PlayForTest.NewGame(null);
        Click(All(records).OfType<IconButton>().Single(b => b.Text == "打开"));

        Assert.True(play.Visible);
        Assert.Equal(record.Id, play.Game.DbId);
        Assert.Equal(new[] { "炮二平五", "马8进7" }, play.Game.MainLine().Select(n => n.Notation));

        // Sorted by 步数, the saved game comes first though the newer empty one is listed first.
        db.InsertGame("", "", "", "*", "", "");
        form.ClickNavForTest("棋谱修炼");
        records.Reload();
        // Column 4 is the 步数 column.
        grid.Sort(grid.Columns[4], System.ComponentModel.ListSortDirection.Descending);
        grid.CurrentCell = grid.Rows[0].Cells[0];
        Click(All(records).OfType<IconButton>().Single(b => b.Text == "打开"));
        Assert.Equal(record.Id, play.Game.DbId);
    });

    [Fact]
    public void Variations_AiRanksTheNextMoves() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        play.PlayLocalMove(Iccs("h2e2"));
        List<string>? menu = null;
        // The hook receives the menu items in place of showing a menu.
        play.VariationMenuForTest = items => menu = items;
        play.RankNextForTest();
        Assert.True(Pump(() => menu != null, 30000));
        Assert.Contains(menu!, item => item.TrimStart('\u3000').StartsWith("最优："));
        // Exactly six ranked entries are expected: indented with full-width spaces and containing
        // a full-width colon.
        Assert.Equal(6, menu!.Count(item => item.Contains("：") && item.StartsWith("\u3000")));
    });

    [Fact]
    public void Preview_TriesAndRestoresWithoutTouchingTheGame() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        play.PlayLocalMove(Iccs("h2e2"));
        play.TogglePreviewForTest();
        // Preview moves go on the board only: the preview counts two moves and then one, while the
        // game stays at ply 1.
        play.PreviewTryForTest(Iccs("h9g7"));
        play.PreviewTryForTest(Iccs("h0g2"));
        Assert.Equal(2, play.PreviewMoveCountForTest);
        play.PreviewUndoForTest();
        Assert.Equal(1, play.PreviewMoveCountForTest);
        Assert.Equal(1, play.Game.Current.Ply);

        play.TogglePreviewForTest();
        Assert.False(play.PreviewingForTest);
        // Leaving preview puts the board back at the game's own position.
        Assert.Equal(play.Game.Position.ToFen(), play.BoardPositionForTest.ToFen());
    });

    [Fact]
    public void Review_GradesEveryMoveWithTheBuiltinEngine() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        foreach (var move in new[] { "h2e2", "h9g7", "h0g2" }) play.PlayLocalMove(Iccs(move));
        play.ShowGameReportForTest();
        Assert.NotNull(play.ReportDialogForTest);
        // Review runs in the background, so the test waits until it has ended and every main-line
        // node has a grade.
        Assert.True(Pump(() => !play.ReviewingForTest && play.Game.MainLine().All(n => play.GradeForTest(n) != null)));
        Assert.Contains("红：", play.ReviewTextForTest);
    });

    /// <summary>
    /// Both forms live on the same UI thread. The inner WithMain runs inline through OnUiThread's
    /// thread check.
    /// </summary>
    [Fact]
    public void Lan_TwoWindowsAgreeAndPlayOverLoopback() => WithMain((a, _) => WithMain((b, _) =>
    {
        // Enter twice in the address box while 直连：加入 connects makes one connection.
        var page = All(a).OfType<NetPlayPage>().Single();
        var address = All(page).OfType<TextBox>().Single(t => t.PlaceholderText.Contains("IP"));
        EnterTwiceConnectsOnce(page, address, text => address.Text = text);

        // The sessions are made directly on a free loopback port and handed to each PlayPage as a
        // lobby, bypassing the address-box flow tested just above.
        int port = NetTests.FreePort();
        var hosting = NetSession.HostAsync(port, CancellationToken.None, IPAddress.Loopback);
        var joining = NetSession.JoinAsync("127.0.0.1", port, CancellationToken.None);
        Assert.True(Pump(() => hosting.IsCompleted && joining.IsCompleted, 10000));
        var (host, guest) = (a.PlayForTest, b.PlayForTest);
        host.EnterLobby(new NetLobby(hosting.Result, true, "甲", null!));
        guest.EnterLobby(new NetLobby(joining.Result, false, "乙", null!));
        // The guest first sees a pending setup request from the host and only then answers it.
        Assert.True(Pump(() => guest.NetPendingRequest == "setup", 10000));
        AgreeStartAndPlayTwoMoves(host, guest);
        Assert.Equal(new[] { "炮二平五", "马8进7" }, host.Game.MainLine().Select(n => n.Notation));
        // The host played h2e2, the first move, from side 0.
        Assert.Equal(0, host.NetLocalSide);
    }));
}
