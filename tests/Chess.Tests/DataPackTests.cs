/*
 * Checks the bundled famous-game and library packs. The first import into an empty database fills
 * both, every stored game reads back as PGN with moves, and later calls add nothing even after the
 * stored versions are reset. A second test rebuilds famous.bin from its PGN source and compares it
 * with the shipped file. Each test instance works in its own temp folder, which Dispose removes.
 */
using Chess.Core;
using Chess.Data;
using Chess.UI;

namespace Chess.Tests;

public class DataPackTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "chess-packs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so a folder that cannot be removed does not
        // fail the run.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void StartImportFillsFamousAndLibrariesOnce()
    {
        var db = new ChessDb(Path.Combine(_dir, "chess.db"));
        db.Initialize();
        Assert.True(FamousPack.NeedsImport(db) && LibraryPack.NeedsImport(db));
        // On a new database both imports report more than zero entries added.
        Assert.True(FamousPack.EnsureImported(db) > 0);
        Assert.True(LibraryPack.EnsureImported(db) > 0);

        var famous = db.QueryFamous();
        // At least two categories must come from the pack.
        Assert.True(famous.Select(g => g.Category).Distinct().Count() >= 2);
        foreach (var g in famous) Assert.True(Pgn.Read(db.GetFamousPgn(g.Id)).HasMoves);
        foreach (var kind in new[] { LibraryKind.Classic, LibraryKind.Trap, LibraryKind.Endgame, LibraryKind.Mate })
        {
            var entries = db.GetLibrary(kind);
            Assert.NotEmpty(entries);
            foreach (var e in entries)
            {
                var game = Pgn.Read(e.Pgn);
                // Endgames and mates are practised from their own start position.
                if (kind is LibraryKind.Endgame or LibraryKind.Mate)
                    Assert.Empty(SetupRules.Validate(new Position(game.StartFen).CopyBoard(), game.StartSide));
            }
        }

        int before = famous.Count + db.GetLibrary(LibraryKind.Mate).Count;
        // After one import neither pack asks for another, and EnsureImported adds 0.
        Assert.False(FamousPack.NeedsImport(db) || LibraryPack.NeedsImport(db));
        Assert.Equal(0, FamousPack.EnsureImported(db) + LibraryPack.EnsureImported(db));
        // A newer pack version re-reads the packs, but groups already present are skipped.
        db.SetSetting("Seed.Famous.Version", "0");
        db.SetSetting("Seed.Library.Version", "0");
        Assert.Equal(0, FamousPack.EnsureImported(db) + LibraryPack.EnsureImported(db));
        Assert.Equal(before, db.QueryFamous().Count + db.GetLibrary(LibraryKind.Mate).Count);
    }

    /// <summary>
    /// famous.bin is made from data/famous.pgn (first line "%FamousPack version"; tags Category,
    /// Collection, Title). After editing the source, run this test and copy the remade pack it
    /// names over data/famous.bin.
    /// </summary>
    [Fact]
    public void FamousPackIsMadeFromItsSource()
    {
        var source = JobTests.RepoFile("data/famous.pgn");
        // The version is the second space-separated word of the first line of the source file.
        int version = int.Parse(File.ReadLines(source).First().Split(' ')[1]);
        var games = new List<FamousGame>();
        foreach (var game in LibraryPack.Games(source))
        {
            // The three tags are read and then removed, so the stored PGN lacks them. FromGame
            // receives them in the order Title, Category, Collection.
            var tags = new[] { "Category", "Collection", "Title" }.Select(k => game.Headers[k]).ToArray();
            foreach (var k in new[] { "Category", "Collection", "Title" }) game.Headers.Remove(k);
            games.Add(FamousPage.FromGame(game, tags[2], tags[0], tags[1]));
        }
        var remade = Path.Combine(AppContext.BaseDirectory, "famous.remade.bin");
        // The remade pack goes to the test output folder, and the failure message names it for
        // copying.
        FamousPack.Write(remade, version, games);
        var shipped = FamousPack.Read(JobTests.RepoFile("data/famous.bin"));
        Assert.True(shipped is { } s && s.Version == version && s.Games.SequenceEqual(games),
            $"data/famous.bin is not made from data/famous.pgn; copy {remade} over it.");
    }
}
