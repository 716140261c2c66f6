using Chess.Core;
using Chess.Data;
using Chess.UI;

namespace Chess.Tests;

public partial class JobTests
{
    [Fact]
    public void Computer_RepliesWithTheOpeningPickedForIt() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        form.SettingsValuesForTest.AiPickReply = true;
        form.SetComputerForTest(false, true);
        LibraryEntry? picked = null;
        // The opening dialog is modal, so a timer on the same thread answers it from inside the
        // dialog's message loop. The timer keeps ticking until the dialog is visible, and stops
        // once it has answered.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<OpeningPickDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            dialog.SelectFirstForTest();
            picked = dialog.Selected;
            dialog.DialogResult = DialogResult.OK;
        };
        timer.Start();
        play.PlayLocalMove(Iccs("h2e2"));
        Assert.True(Pump(() => play.Game.Current.Ply == 2));
        Assert.NotNull(picked);
        // Ply 2 is the computer's reply, so it must be the second move of the picked line. The
        // first move is red's h2e2.
        Assert.Equal(Pgn.Read(picked!.Pgn).MainLine().ElementAt(1).Notation, play.Game.Current.Notation);
        Assert.Contains("开局：" + picked.Name, play.StatusTextForTest);
    });

    [Fact]
    public void Setup_StartsALoadedHandicapOnThePlayPage() => WithMain((form, _) =>
    {
        form.ClickNavForTest("棋盘摆谱");
        var setup = All(form).OfType<SetupPage>().Single();
        IconButton Button(string text) => All(setup).OfType<IconButton>().Single(b => b.Text == text);
        // Kings alone face each other: the start is refused and the page stays.
        Click(Button("只留将帅"));
        Click(Button("开始对局"));
        Assert.True(setup.Visible);
        Assert.Null(setup.ValidFen);

        // With a handicap loaded, the same start button is accepted. It opens the play page on
        // that position with no moves.
        var list = All(setup).OfType<ListBox>().Single();
        var handicap = list.Items.Cast<SavedPosition>().First(p => p.Name.Contains("让双车"));
        list.SelectedItem = handicap;
        Click(Button("载入"));
        Click(Button("开始对局"));
        var play = form.PlayForTest;
        Assert.True(play.Visible);
        Assert.Equal("人人对弈", form.SelectedNavForTest);
        Assert.Equal(handicap.Fen, play.Game.StartFen);
        Assert.False(play.Game.HasMoves);
    });
}
