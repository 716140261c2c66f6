/*
 * Exercises the core rules and data layers on small positions given as FEN strings. It covers
 * legal moves with pins and facing generals, mate and stalemate, the perpetual-check verdict,
 * Chinese and ICCS notation, game-tree editing, PGN and DhtmlXQ loading, setup validation and
 * database seeding. Moves are written as ICCS coordinates and turned into move integers by M, so
 * each assertion compares the integers that Position and Notation produce. Tests that touch the
 * disk first make a new folder under the temp path, named with a fresh GUID, so no two runs share
 * files.
 */
using System.Text;
using Chess.Core;
using Chess.Data;

namespace Chess.Tests;

public class CoreTests
{
    /// <summary>
    /// Turns an ICCS move such as h2e2 (file letter and rank digit of the from square, then of the
    /// to square) into the integer form that Position, Game and Notation take and return.
    /// </summary>
    static int M(string iccs) => Notation.ParseIccs(iccs);

    [Fact]
    public void LegalMoves_RespectPinAndFlyingGeneral()
    {
        // 黑车 e9 牵住红马 e5 于红帅 e0；红马不能动。
        var pinned = new Position("4k4/4r4/9/9/9/4N4/9/9/9/4K4 w - - 0 1");
        // Moving the horse off the e-file would leave the red king open to the black rook on the
        // same file, so LegalMoves must yield no move at all from the horse's square.
        Assert.DoesNotContain(pinned.LegalMoves(), m => Mv.From(m) == Sq.Make(4, 4));
        // 将帅同列，中间仅隔红炮：炮离开该列会造成照面。
        var facing = new Position("4k4/9/9/9/4C4/9/9/9/9/4K4 w - - 0 1");
        // The cannon still has legal moves up and down the e-file, so the check is that every move
        // from its square keeps column 4, not that there are none.
        Assert.All(facing.LegalMoves().Where(m => Mv.From(m) == Sq.Make(4, 4)), m => Assert.Equal(4, Sq.Col(Mv.To(m))));
        // e5d5 leaves the file and lets the two generals face each other, so it is illegal; e5e6
        // stays on the file and keeps them apart.
        Assert.False(facing.IsLegal(M("e5d5")));
        Assert.True(facing.IsLegal(M("e5e6")));
    }

    [Fact]
    public void MateAndStalemate()
    {
        // 双车错杀：黑将被将且无路可走。
        var mate = new Position("3k5/R8/9/9/9/9/9/9/9/1R2K4 w - - 0 1");
        // The rook on b9 checks along rank 9. The king on d9 cannot step to d8 or e8, which the
        // rook on a8 covers along rank 8, nor to e9, which the checking rook covers. That makes it
        // mate.
        Assert.True(mate.MakeMove(M("b0b9")));
        Assert.True(mate.InCheck);
        Assert.False(mate.HasLegalMove());
        // 困毙：黑将未被将军但无子可动。
        var stale = new Position("3k5/4R4/9/9/9/9/9/9/9/5K3 b - - 0 1");
        // The black king on d9 can only step to d8 or e9, and the rook on e8 covers both, while
        // nothing attacks d9 itself. Black therefore has no move without being in check, which is
        // stalemate rather than mate.
        Assert.False(stale.InCheck);
        Assert.False(stale.HasLegalMove());
    }

    [Fact]
    public void PerpetualCheck_LosesForTheChecker()
    {
        var pos = new Position("9/4k4/9/R8/9/9/9/9/9/3K5 w - - 0 1");
        // The rook goes to a8 and checks the king on e8 along rank 8, and the king steps up to e9.
        Assert.True(pos.MakeMove(M("a6a8")));
        Assert.True(pos.MakeMove(M("e8e9")));
        // Three rounds of four plies: the rook checks on a9, then on a8, and the king steps
        // between e8 and e9 each time. Every red move in the cycle is a check, and the positions
        // repeat.
        for (int i = 0; i < 3; i++)
            foreach (var m in new[] { "a8a9", "e9e8", "a9a8", "e8e9" })
                Assert.True(pos.MakeMove(M(m)));
        // After the loops Red is to move. Red gave every check in the cycle, so the verdict falls
        // on the side to move, and the reason text names perpetual check.
        Assert.Equal(RepetitionVerdict.SideToMoveLoses, pos.CheckRepetition(2, out int repeats, out string reason));
        Assert.True(repeats >= 2);
        Assert.Equal("长将", reason);
    }

    [Fact]
    public void EverySeedOpeningParses()
    {
        // The opening's name is passed as the failure message, so the entry that fails to parse is
        // named in the output.
        foreach (var o in SeedData.Openings)
            Assert.True(SeedData.Parse(o.Moves) != null, o.Name);
    }

    [Fact]
    public void Notation_ChineseAndIccsRoundTrip()
    {
        foreach (var o in SeedData.Openings)
        {
            var pos = new Position();
            // Each move is parsed and rendered against the position before it is played, because
            // Chinese notation depends on where the side's other pieces stand.
            foreach (var text in o.Moves.Split(' '))
            {
                int m = Notation.Parse(pos, text);
                // ToChinese writes the black cannon as 砲. Swapping it for 炮 lets the output match
                // the seed text, which uses 炮 for both sides.
                Assert.Equal(text, Notation.ToChinese(pos, m).Replace('砲', '炮'));
                // Parsing the move's ICCS form must give back the same integer.
                Assert.Equal(m, Notation.Parse(pos, Notation.ToIccs(m)));
                pos.MakeMove(m);
            }
        }
        var start = new Position();
        // Parse accepts Chinese text, lower-case ICCS and the upper-case dashed form, and all
        // three give the same move.
        Assert.Equal("h2e2", Notation.ToIccs(Notation.Parse(start, "炮二平五")));
        Assert.Equal(M("h2e2"), Notation.Parse(start, "H2-E2"));
        // Both texts name cannon moves that would have to slide past other pieces, so Parse
        // returns 0, its answer when no legal move matches.
        Assert.Equal(0, Notation.Parse(start, "炮二平九"));
        Assert.Equal(0, Notation.Parse(start, "h2h8"));
        // 同一纵线上两子用前/后区分；黑炮写作“砲”。
        var doubled = new Position("3k5/9/4c4/9/4c4/9/9/4C4/4C4/5K3 b - - 0 1");
        int back = M("e7d7");
        // Black's cannons are on e7 and e5. Black advances toward rank 0, so e7 is the back one:
        // it is written 后砲, and to d it is 平4 in Black's numbering. Parse also accepts 后炮 for the
        // same move.
        Assert.Equal("后砲平4", Notation.ToChinese(doubled, back));
        Assert.Equal(back, Notation.Parse(doubled, "后炮平4"));
        doubled.MakeMove(back);
        // With Red to move, e2 is the front red cannon, and going from e2 to e4 is written 进二.
        Assert.Equal("前炮进二", Notation.ToChinese(doubled, M("e2e4")));
        // The text names no 前 or 后, yet it still resolves: the cannon on e1 is blocked by the one
        // on e2, so only e2 can advance one.
        Assert.Equal(M("e2e3"), Notation.Parse(doubled, "炮五进一"));
        // Both red cannons could slide to file 4, so the unqualified text is ambiguous and Parse
        // returns 0.
        Assert.Equal(0, Notation.Parse(doubled, "炮五平四"));
    }

    [Fact]
    public void Game_TreeNavigationAndSaveState()
    {
        var g = new Game();
        Assert.True(g.Play(M("h2e2")));
        Assert.True(g.Play(M("h9g7")));
        // The rook on a0 would have to pass its own pawn to reach a5, so Play returns false and
        // adds nothing to the tree.
        Assert.False(g.Play(M("a0a5")));
        g.Back();
        // Back returns to the node after 炮二平五, and b9c7 becomes a second child there. That is the
        // one variation counted.
        Assert.True(g.Play(M("b9c7")));
        Assert.Equal(1, g.CountVariations());
        var alt = g.Current;
        Assert.True(alt.HasVariations);
        // Promote makes this variation the main line, so MainLine now ends at it.
        g.Promote(alt);
        Assert.Same(alt, g.MainLine().Last());
        g.ToStart();
        // After the promotion, h9g7 is the second child of the first move.
        g.GoTo(g.Root.Children[0].Children[1]);
        Assert.Equal(M("h9g7"), g.Position.LastMove);
        // DisplayLine follows the path to the current node, not the main line, so it shows h9g7
        // here even though b9c7 was promoted.
        Assert.Equal(new[] { "炮二平五", "马8进7" }, g.DisplayLine().Select(n => n.Notation));
        // Pruning keeps only the displayed path, which drops b9c7 and leaves h2e2 h9g7 as the main
        // line.
        g.PruneToDisplayLine();
        Assert.Equal(0, g.CountVariations());
        Assert.Equal("h2e2 h9g7", g.MainLineIccs());
        Assert.True(g.IsModifiedSinceSave);
        // IsModifiedSinceSave turns false once SavedPgn holds the written text, and true again
        // after the next edit.
        g.SavedPgn = Pgn.Write(g);
        Assert.False(g.IsModifiedSinceSave);
        g.DeleteCurrent();
        Assert.True(g.IsModifiedSinceSave);
        // Deleting the current node removes h9g7 and leaves the position after one ply.
        Assert.Equal(1, g.Position.PlyCount);
    }

    [Fact]
    public void Pgn_WriteReadKeepsHeadersCommentsAndVariations()
    {
        // The game starts from a FEN with Black to move at move 12, so the PGN must carry a FEN
        // header and number its moves from 12.
        var g = new Game("4k4/9/9/9/9/9/9/9/4A4/4K3R b - - 0 12");
        g.Headers["Event"] = "测试 \"残局\"";
        g.Headers["Result"] = "1-0";
        g.Root.Comment = "开场说明";
        g.Play(M("e9d9"));
        g.Current.Comment = "出将";
        g.Play(M("i0i9"));
        g.Back(); g.Back();
        // After going back to the root, e9f9 becomes a second reply beside e9d9, giving the root
        // two children for the writer to keep.
        g.Play(M("e9f9"));
        g.Play(M("e1f2"));
        var text = Pgn.Write(g);
        Assert.Contains("[FEN \"", text);
        Assert.Contains("将5平4", text);
        var back = Pgn.Read(text);
        Assert.Equal(g.StartFen, back.StartFen);
        Assert.Equal("测试 \"残局\"", back.Headers["Event"]);
        Assert.Equal("开场说明", back.Root.Comment);
        Assert.Equal("出将", back.Root.Children[0].Comment);
        Assert.Equal(new[] { "将5平4", "将5平6" }, back.Root.Children.Select(n => n.Notation));
        Assert.Equal(12, back.MoveNumber(back.Root.Children[0]));
        // Writing the game that was read back must give exactly the same text.
        Assert.Equal(text, Pgn.Write(back));
        Assert.False(back.IsModifiedSinceSave);
        // ICCS move text is accepted inside PGN as well as Chinese notation.
        Assert.Equal(M("h2e2"), Pgn.Read("1. h2e2 h9g7 *").Root.Children[0].Move);
        // 马8进6 is not a legal move after 炮二平五, so Read throws FormatException rather than stopping
        // quietly.
        Assert.Throws<FormatException>(() => Pgn.Read("1. 炮二平五 马8进6 *"));
        // A variation opened with ( and never closed also makes Read throw.
        Assert.Throws<FormatException>(() => Pgn.Read("1. 炮二平五 ( 马二进三 *"));
    }

    [Fact]
    public void GameFiles_LoadsMultiGamePgnAndDhtmlXq()
    {
        var dir = Path.Combine(Path.GetTempPath(), "core-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The file holds three games. The third names an illegal move, so Load keeps two games
            // and reports one error.
            var pgn = "[Event \"第一局\"]\n\n1. 炮二平五 马8进7 1-0\n\n[Event \"第二局\"]\n[Red \"甲\"]\n\n1. 兵七进一 卒7进1 *\n\n[Event \"坏局\"]\n\n1. 炮二平九 *\n";
            // The PGN is written as code page 936 bytes rather than UTF-8, so Load has to read a
            // file that is not UTF-8.
            File.WriteAllBytes(Path.Combine(dir, "a.pgn"), Encoding.GetEncoding(936).GetBytes(pgn));
            // The DhtmlXQ file carries a title, a result, a main line, a comment on the first move
            // and one move tag outside the main line. The checks below read each of these.
            File.WriteAllText(Path.Combine(dir, "b.dpxq"),
                "[DhtmlXQ][DhtmlXQ_title]东萍[/DhtmlXQ_title][DhtmlXQ_result]红胜[/DhtmlXQ_result]" +
                "[DhtmlXQ_movelist]77477062[/DhtmlXQ_movelist][DhtmlXQ_comment1]中炮[/DhtmlXQ_comment1]" +
                "[DhtmlXQ_move_0_2_1]1022[/DhtmlXQ_move_0_2_1][/DhtmlXQ]", Encoding.UTF8);
            // c.doc is neither format, so FilesIn lists only the .pgn and .dpxq files.
            File.WriteAllText(Path.Combine(dir, "c.doc"), "");
            Assert.Equal(new[] { "a.pgn", "b.dpxq" }, GameFiles.FilesIn(dir).Select(Path.GetFileName));

            var (games, errors) = GameFiles.Load(Path.Combine(dir, "a.pgn"));
            Assert.Equal(new[] { "第一局", "第二局" }, games.Select(x => x.Title));
            Assert.Equal("甲", games[1].Game.Headers["Red"]);
            Assert.Single(errors);

            var (dp, dpErrors) = GameFiles.Load(Path.Combine(dir, "b.dpxq"));
            Assert.Empty(dpErrors);
            var g = dp.Single().Game;
            Assert.Equal("东萍", dp[0].Title);
            // The DhtmlXQ result 红胜 becomes the PGN result 1-0.
            Assert.Equal("1-0", g.Headers["Result"]);
            Assert.Equal(new[] { "炮二平五", "马8进7" }, g.MainLine().Select(n => n.Notation));
            Assert.Equal("中炮", g.Root.Children[0].Comment);
            // The separate move tag gives the first move a second child, 马2进3, beside 马8进7.
            Assert.Equal("马2进3", g.Root.Children[0].Children[1].Notation);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SetupRules_ReportProblems()
    {
        // Validate returns a list of problem texts, and the standard start position has none.
        Assert.Empty(SetupRules.Validate(new Position().CopyBoard(), 0));
        Assert.Contains("将帅不能照面", SetupRules.Validate(new Position("4k4/9/9/9/9/9/9/9/9/4K4 w").CopyBoard(), 0));
        // The red pawn stands on a1, behind its starting rank, and exactly one problem is
        // reported.
        Assert.Single(SetupRules.Validate(new Position("3k5/9/9/9/9/9/9/9/P8/4K4 w").CopyBoard(), 0));
        // The red rook on d0 faces the black king on d9 down an empty file while Red is to move,
        // and this gives one problem.
        Assert.Single(SetupRules.Validate(new Position("3k5/9/9/9/9/9/9/9/9/3RK4 w").CopyBoard(), 0));
    }

    [Fact]
    public void Database_InitializesAndSeeds()
    {
        var path = Path.Combine(Path.GetTempPath(), "core-db-" + Guid.NewGuid().ToString("N"), "chess.db");
        var db = new ChessDb(path);
        db.Initialize();
        SeedData.EnsureSeeded(db);
        SavedPositions.EnsureSeeded(db);
        // The library holds exactly one entry per seed opening.
        Assert.Equal(SeedData.Openings.Length, db.GetLibrary(LibraryKind.Opening).Count);
        var positions = SavedPositions.List(db);
        // There are two saved positions per handicap, and each must be valid for its own side to
        // move.
        Assert.Equal(Handicaps.All.Count * 2, positions.Count);
        Assert.All(positions, p => Assert.Empty(SetupRules.Validate(new Position(p.Fen).CopyBoard(), new Position(p.Fen).Side)));
        // Seeding a second time adds nothing.
        SavedPositions.EnsureSeeded(db);
        Assert.Equal(positions.Count, SavedPositions.List(db).Count);
    }
}
