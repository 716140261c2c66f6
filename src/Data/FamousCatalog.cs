namespace Chess.Data;

// Famous-games pack: bulk-imported into a dedicated `famous` table so it
// never clutters the general library. Shipped as a gzip binary blob
// (famous.bin) next to the executable; version-gated so future pack bumps
// re-import cleanly.
public static class FamousPack
{
    /// <summary>
    /// Written first by BinaryWriter as a length-prefixed string; Open rejects any file whose first
    /// string differs, so changing this orphans every existing pack.
    /// </summary>
    const string Magic = "AZXQFM01";
    const string VersionKey = "Seed.Famous.Version";

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "famous.bin");

    public static void Write(string path, int version, IReadOnlyList<FamousGame> games)
    {
        using var fs = File.Create(path);
        using var gz = new System.IO.Compression.GZipStream(fs,
            System.IO.Compression.CompressionLevel.SmallestSize);
        using var w = new BinaryWriter(gz, System.Text.Encoding.UTF8);
        w.Write(Magic);
        w.Write(version);
        w.Write(games.Count);
        foreach (var g in games)
        {
            // Field order here must match the read order in Open exactly; the format carries no
            // field names, so reordering either side silently shifts every value.
            w.Write(g.Category); w.Write(g.Collection); w.Write(g.Title);
            w.Write(g.Red); w.Write(g.Black); w.Write(g.RedTeam); w.Write(g.BlackTeam);
            w.Write(g.Date); w.Write(g.Event); w.Write(g.Round); w.Write(g.Place);
            w.Write(g.Result); w.Write(g.Opening); w.Write(g.Remark); w.Write(g.Pgn);
        }
    }

    /// Cheap: decompress and read only the magic + version, no games.
    public static int? ReadVersion(string path)
    {
        var opened = Open(path, readGames: false);
        return opened is { } o ? o.Item1 : null;
    }

    /// The whole pack, for import.
    public static (int Version, List<FamousGame> Games)? Read(string path) => Open(path, readGames: true);

    static (int, List<FamousGame>)? Open(string path, bool readGames)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var fs = File.OpenRead(path);
            using var gz = new System.IO.Compression.GZipStream(fs,
                System.IO.Compression.CompressionMode.Decompress);
            using var r = new BinaryReader(gz, System.Text.Encoding.UTF8);
            // A wrong magic yields null, the same as a missing file, so callers cannot tell a
            // foreign file from an absent one.
            if (r.ReadString() != Magic) return null;
            var version = r.ReadInt32();
            var list = new List<FamousGame>();
            if (readGames)
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var cat = r.ReadString(); var col = r.ReadString(); var title = r.ReadString();
                    var red = r.ReadString(); var black = r.ReadString(); var rt = r.ReadString(); var bt = r.ReadString();
                    var date = r.ReadString(); var evt = r.ReadString(); var rd = r.ReadString();
                    var place = r.ReadString(); var result = r.ReadString(); var opening = r.ReadString();
                    var remark = r.ReadString(); var pgn = r.ReadString();
                    // Id 0 and SortOrder -1 mark games not yet stored; Pgn is set by initializer
                    // because it is not a positional field.
                    list.Add(new FamousGame(0, cat, col, title, red, black, rt, bt,
                        date, evt, rd, place, result, opening, remark, -1) { Pgn = pgn });
                }
            }
            return (version, list);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { return null; }
    }

    /// True when the pack on disk is newer than what this DB last took.
    public static bool NeedsImport(ChessDb db, string? path = null)
    {
        var packed = ReadVersion(path ?? DefaultPath);
        // A missing or unparsable stored version counts as 0, so any readable pack with a positive
        // version triggers an import.
        return packed is { } p && p > (int.TryParse(db.GetSetting(VersionKey), out var have) ? have : 0);
    }

    /// Load the blob into the famous table if it names a newer version than
    /// the one last imported. Groups already present are skipped, so a pack
    /// that is a superset of an earlier one adds no duplicates. Returns the
    /// number of games inserted.
    public static int EnsureImported(ChessDb db, string? path = null)
    {
        path ??= DefaultPath;
        var packed = ReadVersion(path);
        var have = int.TryParse(db.GetSetting(VersionKey), out var hv) ? hv : 0;
        if (packed is null || packed.Value <= have) return 0;
        // The version is read twice: once cheaply to decide, then again with all games, so an
        // unchanged pack costs only a header decompress.
        if (Read(path) is not { } read) return 0;
        var games = read.Games;
        // Skipping is by (Category, Collection) group, not per game, so new games added to an
        // existing group in a later pack are never imported.
        var existing = db.GetFamousGroups().Select(g => (g.Category, g.Collection)).ToHashSet();
        var fresh = games.Where(g => !existing.Contains((g.Category, g.Collection))).ToList();
        if (fresh.Count > 0) db.InsertFamousBatch(fresh);
        // The version is recorded even when nothing was fresh, so the same pack is not re-read on
        // the next start.
        db.SetSetting(VersionKey, packed.Value.ToString());
        return fresh.Count;
    }
}

public sealed record FamousGame(
    long Id,
    string Category,
    string Collection,
    string Title,
    string Red,
    string Black,
    string RedTeam,
    string BlackTeam,
    string Date,
    string Event,
    string Round,
    string Place,
    string Result,
    string Opening,
    string Remark,
    int SortOrder
)
{
    public string Pgn { get; init; } = "";

    /// <summary>
    /// With no player names but a title, the title stands alone; otherwise missing names fall back
    /// to side labels and an unknown result uses the neutral connector.
    /// </summary>
    public string Matchup => Red.Length == 0 && Black.Length == 0 && Title.Length > 0
        ? Title
        : $"{(Red.Length > 0 ? Red : "红方")} {(Result == "1-0" ? "先胜" : Result == "0-1" ? "先负" : Result == "1/2-1/2" ? "先和" : "对")} {(Black.Length > 0 ? Black : "黑方")}";
}

public sealed record FamousGroup(
    string Category,
    string Collection,
    int Count,
    int FirstSort
);

// ── Named players ─────────────────────────────────────────────────
// The fixed list of renowned players, grouped by era.
public static class FamousPlayers
{
    public static IEnumerable<string> All => ByEra.SelectMany(e => e.Names);

    public static readonly (string Era, string[] Names)[] ByEra =
    [
        ("民国名手", ["周德裕", "谢侠逊", "钟珍", "彭述圣", "黄松轩", "冯敬如",
                     "卢辉", "李庆全", "董文渊", "张德魁", "陈松顺"]),
        ("新中国第一代", ["杨官璘", "王嘉良", "李义庭", "何顺安", "朱剑秋",
                          "蔡福如", "刘忆慈"]),
        ("当代特级大师", ["胡荣华", "柳大华", "李来群", "吕钦", "赵国荣", "徐天红",
                          "于幼华", "陶汉明", "许银川", "王斌", "洪智", "蒋川",
                          "赵鑫鑫", "孙勇征", "汪洋", "谢靖", "郑惟桐", "王天一"]),
        ("女子名手", ["谢思明", "黄子君", "胡明", "王琳娜", "唐丹", "伍霞",
                      "赵冠芳"]),
    ];
}
