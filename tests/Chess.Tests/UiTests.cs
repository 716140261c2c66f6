/*
 * Tests dialogs and pages on the UI thread through JobTests.OnUiThread, plus the pure TimeControls
 * helpers. Told swaps PaperBox's test hook in for the duration of an action, so message boxes
 * return at once and the last message can be checked. The setup page must refuse a position with
 * no black king and start a legal one. The entry dialog needs a name and trims it. The new-game
 * dialog snaps requested times to offered values and falls back to the standard start for an
 * unknown label.
 */
using Chess.Core;
using Chess.Data;
using Chess.UI;

namespace Chess.Tests;

public class UiTests
{
    /// <summary>Runs the action with message boxes answered at once; returns the last message shown.</summary>
    static string? Told(Action action)
    {
        string? told = null;
        // The hook records each message and answers 0 as the chosen button.
        PaperBox.AnswerForTest = (_, message) => { told = message; return 0; };
        // The finally clears the hook even when the action throws, so later tests get real boxes.
        try { action(); }
        finally { PaperBox.AnswerForTest = null; }
        // Null means no message box was shown.
        return told;
    }

    [Fact]
    public void SetupPage_RefusesIllegalSetup_AndStartsLegalOne() => JobTests.OnUiThread(() =>
    {
        // A Guid-named temporary file gives each run its own fresh database.
        var db = new ChessDb(Path.Combine(Path.GetTempPath(), $"uidlg-{Guid.NewGuid():N}.db"));
        db.Initialize();
        using var page = new SetupPage(db, () => new Position());
        (string Fen, int Mode)? started = null;
        page.StartRequested += (fen, mode) => started = (fen, mode);
        var start = JobTests.All(page).OfType<IconButton>().Single(b => b.Kind == ButtonKind.Success);

        const string noBlackKing = "9/9/9/9/9/9/9/9/9/4K4 w - - 0 1";
        // The problems come straight from SetupRules, so the page's message must contain the first
        // one.
        var problems = SetupRules.Validate(new Position(noBlackKing).CopyBoard(), Piece.Red);
        page.LoadForEdit(noBlackKing, null);
        Assert.Contains(problems[0], Told(() => JobTests.Click(start)));
        Assert.Null(started);
        Assert.Null(page.ValidFen);

        const string legal = "3k5/9/9/9/9/9/9/9/4R4/4K4 b - - 0 1";
        page.LoadForEdit(legal, null);
        Assert.Null(Told(() => JobTests.Click(start)));
        // The FEN is compared in Position's normalized form, and the b side to move becomes Black
        // as the start mode.
        Assert.Equal((new Position(legal).ToFen(), Piece.Black), started);
        Assert.Equal(started!.Value.Fen, page.ValidFen);
    });

    [Fact]
    public void SimpleDialog_EmptyRequiredField_WarnsAndStaysOpen() => JobTests.OnUiThread(() =>
    {
        using var dialog = new LibraryEntryDialog("添加到开局布阵", "", "", "", ["中炮"]);
        // AcceptButton is the dialog's OK button, whose click runs the required-field check.
        var ok = (Control)dialog.AcceptButton;
        Assert.Equal("请填写名称。", Told(() => JobTests.Click(ok)));
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);

        // The first text box is the name, and EntryName trims the surrounding spaces.
        JobTests.All(dialog).OfType<TextBox>().First().Text = " 当头炮 ";
        Assert.Null(Told(() => JobTests.Click(ok)));
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal("当头炮", dialog.EntryName);
    });

    [Fact]
    public void NewGameDialog_StartAndTimeRows() => JobTests.OnUiThread(() =>
    {
        const string setup = "3k5/9/9/9/9/9/9/9/4R4/4K4 b - - 0 1";
        var saved = new List<SavedPosition> { new(7, SavedPositions.HandicapGroup, "让单马", Position.StartFen) };
        using var picked = new NewGameTimeDialog("新局", true, 29, 170, 999, "", mySide: 1, startRows: true,
            setupFen: setup, startLabel: "摆谱局面", saved: saved);
        // The setup FEN and its label are kept, and mySide 1 comes back unchanged.
        Assert.Equal((setup, "摆谱局面", 1), (picked.StartFen, picked.StartLabel, picked.MySide));
        // Requested 29, 170 and 999 are snapped to offered values, here 30, 180 and 60.
        Assert.Equal((30, 180, 60), (picked.GameMinutes, picked.MoveSeconds, picked.ByoyomiSeconds));

        using var unknown = new NewGameTimeDialog("新局", false, 30, 180, 60, "", startRows: true, startLabel: "残局：七星聚会", saved: saved);
        // A start label with no setup FEN falls back to the standard start with a null FEN, and
        // timerOn false keeps the timer off.
        Assert.Equal(((string?)null, "标准开局", false), (unknown.StartFen, unknown.StartLabel, unknown.TimerOn));
    });

    [Fact]
    public void TimeControls_DescribeAndNearest()
    {
        Assert.Equal("不计时", TimeControls.Describe(false, 30, 180, 60));
        Assert.Equal("每方 30 分钟，每步限 3 分钟，读秒 60 秒", TimeControls.Describe(true, 30, 180, 60));
        // Without main time there is no byoyomi to reach, so it is not mentioned.
        Assert.Equal("局时不限，每步限 45 秒", TimeControls.Describe(true, 0, 45, 60));
        // Nearest returns an index: 12 is 2 away from 10, so index 1; 20 is equally far from 10
        // and 30 and also gives index 1, the earlier entry; 999 gives the last index, 2.
        Assert.Equal(1, TimeControls.Nearest([0, 10, 30], 12));
        Assert.Equal(1, TimeControls.Nearest([0, 10, 30], 20));
        Assert.Equal(2, TimeControls.Nearest([0, 10, 30], 999));
    }
}
