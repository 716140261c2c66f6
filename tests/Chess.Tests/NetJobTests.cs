/*
 * Tests timed and networked play through the main form. The first test turns the timer on with no
 * byoyomi, plays Red's move and drains Black's clock; the game must end as a Red win, and later
 * moves are ignored. The second test opens three main forms against one relay process. The third
 * window first checks that pressing Enter twice connects once. The first window then creates a
 * room, and the second window misses with a wrong code before joining with the right one. The two
 * players start and make two moves; the third window then watches, catches up and follows a
 * further move.
 */
using System.Text.RegularExpressions;
using Chess.Core;
using Chess.UI;

namespace Chess.Tests;

public partial class JobTests
{
    [Fact]
    public void TwoPeople_RunningOutOfTimeLosesTheGame() => WithMain((form, _) =>
    {
        var play = form.PlayForTest;
        play.SetTimerOnForTest(true);
        play.SetByoyomiForTest(0);
        play.PlayLocalMove(Iccs("h2e2"));
        play.SetRemainingForTest(Piece.Black, 0);
        // Running out of time is noticed asynchronously, so the test polls for the game-over text
        // instead of reading it at once.
        Assert.True(Pump(() => play.GameOverTextForTest != null, 5000));
        Assert.Equal("黑方局时用完，判负，红方胜", play.GameOverTextForTest);
        Assert.Equal("1-0", play.Game.Headers["Result"]);
        // Once the game is over this move is ignored, so the ply stays at 1.
        play.PlayLocalMove(Iccs("h9g7"));
        Assert.Equal(1, play.Game.Current.Ply);
    });

    [Fact]
    public void RelayRoom_CodePairsTwoWindowsAndAWatcherFollows() => WithMain((a, _) => WithMain((b, _) => WithMain((c, _) =>
    {
        using var relay = new RelayProcess();
        NetPlayPage Page(MainForm form)
        {
            var page = All(form).OfType<NetPlayPage>().Single();
            // Every page used in this test is pointed at the local relay's port before it
            // connects.
            page.SetServerForTest("127.0.0.1:" + relay.Port);
            return page;
        }
        var (host, guest, watcher) = (a.PlayForTest, b.PlayForTest, c.PlayForTest);
        // Enter twice in the room box while 加入对局 connects makes one connection.
        var watchPage = All(c).OfType<NetPlayPage>().Single();
        var roomBox = All(watchPage).OfType<TextBox>().Single(t => t.MaxLength == 6);
        roomBox.Text = "123456";
        EnterTwiceConnectsOnce(watchPage, roomBox, watchPage.SetServerForTest);
        var hostPage = Page(a);
        var creating = hostPage.CreateRoomForTest();
        string? code = null;
        // The predicate assigns code as it polls, so the six-digit room code shown on the host
        // page is captured when it first appears.
        Assert.True(Pump(() => (code = All(hostPage).OfType<Label>().Select(l => l.Text)
            .FirstOrDefault(t => Regex.IsMatch(t, "^[0-9]{6}$"))) != null, 10000));

        var guestPage = Page(b);
        // Adding one modulo a million always differs from the real code and stays six digits, e.g.
        // 999999 becomes 0, formatted as 000000.
        var wrong = guestPage.JoinRoomForTest(((int.Parse(code!) + 1) % 1_000_000).ToString("D6"));
        Assert.True(Pump(() => wrong.IsCompleted, 10000));
        Assert.Contains(All(guestPage).OfType<Label>(), l => l.Text.Contains("没有这个房间"));
        var joining = guestPage.JoinRoomForTest(code!);
        // A pending setup request on the guest shows that pairing reached start negotiation, which
        // AgreeStartAndPlayTwoMoves needs.
        Assert.True(Pump(() => creating.IsCompleted && joining.IsCompleted && guest.NetPendingRequest == "setup", 10000));
        AgreeStartAndPlayTwoMoves(host, guest);

        // Called only to set the third window's server; the returned page is not needed.
        Page(c);
        roomBox.Text = code!;
        Click(All(watchPage).OfType<IconButton>().Single(x => x.Text == "观战"));
        // The watcher first catches up to the two moves already played, then must follow the live
        // third move.
        Assert.True(Pump(() => watcher.Game.Current.Ply == 2, 10000));
        host.PlayLocalMove(Iccs("h0g2"));
        Assert.True(Pump(() => watcher.Game.Current.Ply == 3, 10000));
        Assert.Equal(host.Game.MainLine().Select(n => n.Notation), watcher.Game.MainLine().Select(n => n.Notation));
    })));
}
