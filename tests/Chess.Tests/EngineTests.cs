/*
 * Checks the engine layer. It covers the built-in engine at several level limits, an external UCI
 * engine found in the repository's stubs folder, the choice of engine build from CPU feature
 * flags, the opening book, opening statistics from a famous-game pack, grading in the post-game
 * report, and the computer's resign and draw rules. Positions come either from a FEN string or
 * from After, which replays ICCS moves from the start and fails the test if any move is rejected.
 */
using System.Runtime.InteropServices;
using Chess.Book;
using Chess.Core;
using Chess.Data;
using Chess.Engine;
using Chess.UI;

namespace Chess.Tests;

public class EngineTests
{
    static int M(string iccs) => Notation.ParseIccs(iccs);

    static Position After(params string[] iccs)
    {
        var pos = new Position();
        foreach (var m in iccs) Assert.True(pos.MakeMove(M(m)));
        return pos;
    }

    // 黑将被两马夹住，红车或红兵走到将前都是杀。
    const string MateInOne = "3nkn3/R8/4P4/9/9/9/9/9/9/3K5 w - - 0 1";

    /// <summary>
    /// Each value indexes AppSettings.Levels. That level's Limits(false) must still be enough to
    /// find the mate.
    /// </summary>
    [Theory]
    [InlineData(0)]   // 拟人走棋（HumanPlay）
    [InlineData(3)]
    [InlineData(4)]   // 限时迭代加深
    public async Task BuiltinEngine_FindsMateInOne_AtLevelLimits(int level)
    {
        // One thread and a 16 MB hash keep the engine small. With no external engine chosen,
        // EnsureAsync gives the built-in one.
        using var host = new EngineHost(new AppSettings { EngineThreads = 1, EngineHashMb = 16 });
        var engine = await host.EnsureAsync();
        Assert.IsType<BuiltinEngine>(engine);
        var pos = new Position(MateInOne);
        var result = await engine.SearchAsync(pos, AppSettings.Levels[level].Limits(false), CancellationToken.None);
        // The best move is checked by playing it: the result must leave Black in check with no
        // legal reply.
        Assert.True(pos.MakeMove(result.BestMove));
        Assert.True(pos.InCheck);
        Assert.False(pos.HasLegalMove());
    }

    [Fact]
    public async Task UciEngine_ThroughStandIn_PlaysLegalMoveAfterMoves()
    {
        string stubs = JobTests.RepoFile("stubs");
        // EnginePath names a folder, so the host has to find both an engine file and the
        // pikafish.nnue network file inside it.
        var settings = new AppSettings { UseExternalEngine = true, EnginePath = stubs, EngineThreads = 1, EngineHashMb = 16 };
        using var host = new EngineHost(settings);
        var engine = await host.EnsureAsync();
        // host.LastError becomes the failure message if the engine is not a UciEngine.
        Assert.True(engine is UciEngine, host.LastError);
        Assert.Equal(Path.Combine(stubs, "pikafish.nnue"), host.Location!.EvalFile);

        // 黑方走子：平移一位的坐标会让外置引擎以为红方走，或者走出别处的着法。
        var pos = After("h2e2", "h9g7", "h0g2", "i9h9", "i0h0");
        var result = await engine.SearchAsync(pos, new SearchLimits(6, 0), CancellationToken.None);
        // Checking legality in the real position catches moves translated wrongly between
        // coordinate forms. The principal variation must also begin with the best move.
        Assert.True(pos.IsLegal(result.BestMove), Notation.ToIccs(result.BestMove));
        Assert.True(result.Depth > 0);
        Assert.Equal(result.BestMove, result.Pv[0]);
    }

    [Fact]
    public void EngineLocator_PicksBestBuildTheCpuRuns()
    {
        string root = Path.Combine(Path.GetTempPath(), "engine-tests-locator"), dir = Path.Combine(root, "linux");
        Directory.CreateDirectory(dir);
        // The files are empty and only their names matter to Resolve. The readme shows that a file
        // not named like a build is ignored.
        foreach (var name in new[] { "pikafish-x86-64", "pikafish-avx2", "pikafish-bmi2", "pikafish-vnni512", "pikafish-armv8", "readme.txt" })
            File.WriteAllText(Path.Combine(dir, name), "");
        File.WriteAllText(Path.Combine(root, "pikafish.nnue"), "");
        try
        {
            string Arch(CpuFeatures cpu) => EngineLocator.Resolve(root, cpu)!.Arch;
            // On Arm64 only the armv8 build can run, so the x86 checks below are skipped.
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                Assert.Equal("armv8", Arch(CpuFeatures.Current));
                return;
            }
            // With avx2 and bmi2 both present, the bmi2 build is chosen over avx2 and x86-64.
            Assert.Equal("bmi2", Arch(CpuFeatures.FromFlags(false, "avx2", "bmi2", "sse41", "popcnt")));
            // With the first argument set to true, bmi2 is passed over despite its flag, and avx2
            // is chosen.
            Assert.Equal("avx2", Arch(CpuFeatures.FromFlags(true, "avx2", "bmi2")));
            Assert.Equal("vnni512", Arch(CpuFeatures.FromFlags(false, "avx2", "bmi2", "avx512f", "avx512bw", "avx512vnni")));
            // With no flags, the baseline x86-64 build is chosen and marked Supported, and the
            // network file is found in the root folder above the platform folder.
            var basic = EngineLocator.Resolve(root, CpuFeatures.FromFlags(false))!;
            Assert.Equal((Path.Combine(dir, "pikafish-x86-64"), Path.Combine(root, "pikafish.nnue"), true),
                         (basic.ExePath, basic.EvalFile, basic.Supported));
            // 直接给文件就用它，哪怕 CPU 不支持；没有这个路径时为 null。
            var chosen = EngineLocator.Resolve(Path.Combine(dir, "pikafish-avx2"), CpuFeatures.FromFlags(false))!;
            Assert.Equal(("avx2", false), (chosen.Arch, chosen.Supported));
            Assert.Null(EngineLocator.Resolve(Path.Combine(root, "missing"), CpuFeatures.FromFlags(false)));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Book_AnswersStartAndReplyWithSeedOpenings()
    {
        // Each seed opening's main line as move integers. They are used to check that book moves
        // come from the seeds.
        var lines = SeedData.Openings.Select(o => SeedData.Parse(o.Moves)!.MainLine().Select(n => n.Move).ToList()).ToList();
        IChessEngine engine = new BuiltinEngine();
        var start = new Position();
        var first = await engine.SearchAsync(start, AppSettings.Levels[4].Limits(false), CancellationToken.None);
        // At the start the engine answers with depth 0 and the first move of some seed line, so
        // the move comes from the book and not from a search.
        Assert.Equal(0, first.Depth);
        Assert.Contains(lines, l => l[0] == first.BestMove);

        var afterCannon = After("h2e2");
        var replies = OpeningBook.Default!.Probe(afterCannon).Select(b => b.Move).ToList();
        Assert.NotEmpty(replies);
        Assert.All(replies, r => Assert.Contains(lines, l => l[0] == M("h2e2") && l[1] == r));
        // Pick returns an int?, and the cast lets Contains compare it with the book replies.
        Assert.Contains(OpeningVariety.Pick(afterCannon, 1, new Random(1)), replies.Cast<int?>());
        // A bare-kings position has no book entry, so Pick returns null.
        Assert.Null(OpeningVariety.Pick(new Position("4k4/9/9/9/9/9/9/9/9/4K4 w - - 0 1"), 0, new Random(1)));
    }

    [Fact]
    public void HumanOpenings_CountGamesPerMoveFromFamousPack()
    {
        string path = Path.Combine(Path.GetTempPath(), "engine-tests-famous.bin");
        // Only Pgn feeds the statistics, so every other field of the record is left empty or zero.
        FamousGame Famous(string moves) => new(0, "", "", "", "", "", "", "", "", "", "", "", "", "", "", 0)
            { Pgn = Pgn.Write(SeedData.Parse(moves)!) };
        // 第三盘在同一盘里走回原局面，只算一局。
        FamousPack.Write(path, 1, new[]
        {
            Famous("炮二平五 马8进7"), Famous("炮二平五 炮8平5"), Famous("兵七进一 卒7进1 兵七进一"),
            Famous("马二进三 马8进7 马三退二 马7退8 马二进三"),
        });
        var stats = HumanOpenings.FromPack(path)!;
        File.Delete(path);
        // From the start, h2e2 was played in two games and c3c4 and h0g2 in one each, with the
        // most-played move first. The game that returns to the start still counts once.
        Assert.Equal(new[] { (M("h2e2"), 2), (M("c3c4"), 1), (M("h0g2"), 1) }, stats.Lookup(new Position().Hash).ToArray());
        // After h2e2, two different replies were played.
        Assert.Equal(2, stats.Lookup(After("h2e2").Hash).Count());
        // The pack file has been deleted, so FromPack returns null.
        Assert.Null(HumanOpenings.FromPack(path));
    }

    [Fact]
    public void GameReport_GradesShortList()
    {
        var moves = new List<ReportMove>
        {
            new(MoveGrade.Official, 0, 50, 60, 0),
            new(MoveGrade.Poor, 350, 400, 50, 1000),
            new(MoveGrade.Excellent, 10, 50, 40, 3000),
            new(MoveGrade.Fair, 100, 40, -60, 0),
        };
        var r = GameReport.Compute(moves, won: false);
        Assert.Equal(4, r.Moves);
        // The accuracy is the mean of the per-move scores, rounded down to a whole number.
        Assert.Equal(58, r.Accuracy);          // (100 + 0 + 90 + 40) / 4
        Assert.Equal("瑕瑜互见", r.Title);
        // GradeCounts has five slots, one count per grade.
        Assert.Equal(new[] { 1, 1, 0, 1, 1 }, r.GradeCounts);
        Assert.Equal(1, r.Mistakes);
        // The Poor move at index 1 is the worst one, and index 2 has the largest last field, 3000,
        // so it is the longest.
        Assert.Equal(1, r.WorstIndex);
        Assert.Equal(2, r.LongestIndex);
        Assert.Equal((1, 1), (r.Chances, r.MissedChances));

        // 领先到终局：赢了不算错失，没赢算；没有中、差着就没有最大失误，没有用时就没有最长一步。
        var ahead = new List<ReportMove> { new(MoveGrade.Good, 20, 100, 80, 0), new(MoveGrade.Official, 0, 500, 500, 0) };
        Assert.Equal((1, 0, -1, -1), Summary(GameReport.Compute(ahead, won: true)));
        Assert.Equal((1, 1, -1, -1), Summary(GameReport.Compute(ahead, won: false)));
    }

    /// <summary>
    /// Packs the four fields the short cases compare. In those cases -1 stands for no worst move
    /// and no longest move.
    /// </summary>
    static (int, int, int, int) Summary(GameReport r) => (r.Chances, r.MissedChances, r.WorstIndex, r.LongestIndex);

    [Fact]
    public void HumanManners_FollowItsRules()
    {
        var manners = new HumanManners(1, new Random(1));   // 筑基：落后 600 分认输，领先不超过 80 分答应和棋
        var rng = new Random(1);
        var level = After("h2e2", "h9g7");
        // The second argument marks how far the game has gone and the third the score. At 40 this
        // level resigns at -600 but not at -599.
        Assert.Equal(HumanManners.Act.None, manners.Decide(level, 40, 0, rng).Item1);
        Assert.Equal(HumanManners.Act.None, manners.Decide(level, 40, -599, rng).Item1);
        Assert.Equal(HumanManners.Act.Resign, manners.Decide(level, 40, -600, rng).Item1);
        // Early in the game even -2000 does not resign, but a score near a forced mate does.
        Assert.Equal(HumanManners.Act.None, manners.Decide(level, 10, -2000, rng).Item1);      // 开局不认输
        Assert.Equal(HumanManners.Act.Resign, manners.Decide(level, 10, -29990, rng).Item1);   // 被将杀除外
        // Level 3 needs no Random, and its resign line sits at -800.
        Assert.Equal(HumanManners.Act.Resign, new HumanManners(3, null).Decide(level, 40, -800, rng).Item1);
        Assert.Equal(HumanManners.Act.None, new HumanManners(3, null).Decide(level, 40, -799, rng).Item1);

        // 久无吃子的均势局才提和，隔 20 个半回合以内不再提；新的一盘重新计。
        var quiet = new Position("3ak4/9/9/9/9/9/9/9/9/4KA3 w - - 12 40");
        // The early position offers nothing. In the quiet one, 58 gives no offer, 60 offers at -30
        // but not at +31, and 62 is too close to that offer.
        Assert.Equal(HumanManners.Act.None, manners.Decide(level, 70, 0, rng).Item1);
        Assert.Equal(HumanManners.Act.None, manners.Decide(quiet, 58, 0, rng).Item1);
        Assert.Equal(HumanManners.Act.None, manners.Decide(quiet, 60, 31, rng).Item1);
        Assert.Equal(HumanManners.Act.OfferDraw, manners.Decide(quiet, 60, -30, rng).Item1);
        Assert.Equal(HumanManners.Act.None, manners.Decide(quiet, 62, 0, rng).Item1);
        Assert.Equal(HumanManners.Act.OfferDraw, manners.Decide(quiet, 80, 0, rng).Item1);
        // 64 comes after the offer at 80, yet it offers again because a smaller number counts as a
        // new game.
        Assert.Equal(HumanManners.Act.OfferDraw, manners.Decide(quiet, 64, 0, rng).Item1);

        Assert.False(manners.ConsiderDraw(level, 10, 0).Item1);
        // Accepting a draw needs more than 10, and the lead may be up to 80 but not 81.
        Assert.True(manners.ConsiderDraw(level, 30, 80).Item1);
        Assert.False(manners.ConsiderDraw(level, 30, 81).Item1);
        Assert.False(HumanManners.InsistedEnough(2, 0, 30));
        // Two requests are not enough. With a third, 90 is accepted and 91 is not.
        Assert.True(HumanManners.InsistedEnough(3, 90, 30));
        Assert.False(HumanManners.InsistedEnough(3, 91, 30));
    }
}
