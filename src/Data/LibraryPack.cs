namespace Chess.Data;

// Library pack: the built-in 古谱 / 飞刀 / 残局 / 杀法 entries, shipped as a plain PGN text file
// (library.pgn) next to the executable and version-gated like FamousPack. The first line is
// "%LibraryPack <version>"; each game names its kind in a [Kind "..."] tag (a LibraryKind name),
// its group in [Site], its name in [Event], and its description in the leading {comment}.
public static class LibraryPack
{
    public sealed record Entry(string Collection, string Name, string Description, string Pgn);

    const string Magic = "%LibraryPack";
    const string VersionKey = "Seed.Library.Version";

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "library.pgn");

    public static int? ReadVersion(string path)
    {
        if (!File.Exists(path)) return null;
        using var r = new StreamReader(path, System.Text.Encoding.UTF8);
        var head = (r.ReadLine() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return head.Length == 2 && head[0] == Magic && int.TryParse(head[1], out var v) ? v : null;
    }

    /// Every game of the pack by kind, each re-written through Pgn.Write without the Kind tag.
    public static Dictionary<LibraryKind, List<Entry>> Read(string path)
    {
        var result = new Dictionary<LibraryKind, List<Entry>>();
        foreach (var game in Games(path))
        {
            var kind = (LibraryKind)Enum.Parse(typeof(LibraryKind), game.Headers["Kind"]);
            game.Headers.Remove("Kind");
            if (!result.TryGetValue(kind, out var list)) result[kind] = list = [];
            list.Add(new Entry(game.Headers.TryGetValue("Site", out var site) ? site : "",
                game.Headers.TryGetValue("Event", out var name) ? name : "",
                game.Root.Comment, Chess.Core.Pgn.Write(game)));
        }
        return result;
    }

    /// The games of a pack file after its first line; a tag line after movetext starts the next.
    internal static IEnumerable<Chess.Core.Game> Games(string path) =>
        Chess.Core.GameFiles.PgnBlocks(string.Join("\n", File.ReadLines(path).Skip(1))).Select(Chess.Core.Pgn.Read);

    /// True when the pack on disk is newer than what this DB last took.
    public static bool NeedsImport(ChessDb db, string? path = null)
    {
        var packed = ReadVersion(path ?? DefaultPath);
        return packed is { } p && p > (int.TryParse(db.GetSetting(VersionKey), out var have) ? have : 0);
    }

    /// Imports the pack if it is newer than the one last imported; groups (per kind) already
    /// present are skipped. Returns the number of entries inserted.
    public static int EnsureImported(ChessDb db, string? path = null)
    {
        path ??= DefaultPath;
        if (!NeedsImport(db, path)) return 0;
        int count = 0;
        foreach (var (kind, entries) in Read(path))
        {
            var existing = db.GetLibraryCollections(kind);
            var fresh = entries.Where(e => !existing.Contains(e.Collection)).ToList();
            if (fresh.Count > 0) db.InsertLibraryBatch(kind, fresh);
            count += fresh.Count;
        }
        db.SetSetting(VersionKey, ReadVersion(path)!.Value.ToString());
        return count;
    }
}
