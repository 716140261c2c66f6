/*
 * Drives the main form end to end through its two game libraries, with WithMain supplying the form
 * and its database. The first test plays three moves, saves them as an opening entry through the
 * entry dialog, and finds the entry by search. It then clears the board and loads the entry back.
 * The second test imports the bundled famous-game pack, narrows the list to one game by search
 * text and loads it. Both tests check the result through the play page's Game headers and main
 * line.
 */
using Chess.Data;
using Chess.UI;

namespace Chess.Tests;

public partial class JobTests
{
    [Fact]
    public void Library_AddsTheCurrentGameFindsItAndLoadsItBack() => WithMain((form, db) =>
    {
        var play = form.PlayForTest;
        foreach (var move in new[] { "h2e2", "h9g7", "h0g2" }) play.PlayLocalMove(Iccs(move));
        form.ClickNavForTest("开局布阵");
        var page = All(form).OfType<LibraryPage>().Single(p => p.Visible);
        ClickWithDialog<LibraryEntryDialog>(All(page).OfType<IconButton>().Single(b => b.Text == "从当前对局添加"), dialog =>
        {
            // The name box comes prefilled with the three moves in notation, which is how it is
            // found before being renamed.
            All(dialog).OfType<TextBox>().Single(t => t.Text == "炮二平五 马8进7 马二进三").Text = "测试开局";
            Click(All(dialog).OfType<PaperButton>().Single(b => b.Primary));
        });
        Assert.Single(db.GetLibrary(LibraryKind.Opening), e => e.Name == "测试开局");

        var search = All(page).OfType<TextBox>().Single(t => !t.ReadOnly);
        search.Text = "测试开局";
        // The search button is the icon button whose text is empty.
        Click(All(page).OfType<IconButton>().Single(b => b.Text == ""));
        Assert.Contains(All(page).OfType<Label>(), l => l.Text.StartsWith("找到 1 局"));
        // Starting a new game first means the later move checks can only pass if loading put the
        // moves back.
        play.NewGame(null);
        Click(All(page).OfType<IconButton>().Single(b => b.Text == "载入棋盘"));

        Assert.True(play.Visible);
        Assert.Equal("测试开局", play.Game.Headers["Event"]);
        Assert.Equal(new[] { "炮二平五", "马8进7", "马二进三" }, play.Game.MainLine().Select(n => n.Notation));
        // After loading, the current node sits at the end of the line, ply 3.
        Assert.Equal(3, play.Game.Current.Ply);
    });

    [Fact]
    public void Famous_SearchesTheShippedGamesAndLoadsOne() => WithMain((form, db) =>
    {
        // EnsureImported returns a count, so a positive value shows the pack's games are in the
        // database.
        Assert.True(FamousPack.EnsureImported(db) > 0);
        form.ClickNavForTest("经典名局");
        var page = All(form).OfType<FamousPage>().Single();
        var list = All(page).OfType<ListView>().Single();
        Assert.NotEmpty(list.Items);

        All(page).OfType<TextBox>().Single(t => !t.ReadOnly).Text = "让左马";
        Click(All(page).OfType<IconButton>().Single(b => b.Text == "搜索"));
        var hit = (FamousGame)Assert.Single(list.Items.Cast<ListViewItem>()).Tag;
        Click(All(page).OfType<IconButton>().Single(b => b.Text == "载入棋盘"));

        var play = form.PlayForTest;
        Assert.True(play.Visible);
        Assert.Equal("经典名局", play.Game.Headers["Library"]);
        Assert.Equal(hit.Title, play.Game.Headers["Event"]);
        // The search hit begins from a position other than the standard start and still carries
        // moves.
        Assert.False(play.Game.IsStandardStart);
        Assert.True(play.Game.HasMoves);
    });
}
