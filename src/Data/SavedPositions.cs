/*
 * Keeps the position library on top of the Position kind in ChessDb. EnsureSeeded writes the
 * built-in handicap positions, List reads every entry back, and Add and Delete store or remove
 * user positions. Each position is stored as the PGN of a new game started from its FEN, and List
 * recovers the FEN from that PGN's start position. Built-in entries appear only after EnsureSeeded
 * has run.
 */
using Chess.Core;

namespace Chess.Data;

/// <summary>保存的残局/让子局面——「局面库」栏里的一项。</summary>
public sealed record SavedPosition(long Id, string Group, string Name, string Fen)
{
    /// <summary>分组显示带上组名，便于在平铺的列表里分得清。</summary>
    public string Display => Group.Length > 0 ? Group + " · " + Name : Name;

    public override string ToString() => Display;
}

/// <summary>
/// 局面库里能直接用的数据：内置的让子局，以及「存入 / 载入 / 删除」。
/// 它建在 <see cref="ChessDb"/> 的局面库之上。
/// </summary>
public static class SavedPositions
{
    public const string HandicapGroup = "让子局";
    public const string MyGroup = "我的局面";
    private const string SeedKey = "Seed.Positions.Version";
    private const int SeedVersion = 1;

    public static void EnsureSeeded(ChessDb db)
    {
        // A missing or non-numeric setting fails TryParse, so seeding runs again. Raising
        // SeedVersion reruns it too, and the existing-name check below keeps repeated runs from
        // adding duplicates.
        if (int.TryParse(db.GetSetting(SeedKey), out var v) && v >= SeedVersion) return;

        // 让子局——整组一次写入；已有的同名局面不覆盖。
        var existing = db.GetLibrary(LibraryKind.Position)
            .Select(e => (e.Collection, e.Name)).ToHashSet();
        var batch = new List<LibraryPack.Entry>();
        // Each handicap is written once for each side, so N handicaps yield up to 2N entries.
        foreach (var color in new[] { Piece.Red, Piece.Black })
            foreach (var h in Handicaps.All)
            {
                string name = Handicaps.Describe(h, color);
                if (existing.Contains((HandicapGroup, name))) continue;
                batch.Add(new LibraryPack.Entry(HandicapGroup, name, "",
                    Pgn.Write(new Game(Handicaps.Fen(h, color)))));
            }
        if (batch.Count > 0) db.InsertLibraryBatch(LibraryKind.Position, batch);

        db.SetSetting(SeedKey, SeedVersion.ToString());
    }

    public static List<SavedPosition> List(ChessDb db)
    {
        var list = new List<SavedPosition>();
        // The handicap group sorts first, then SortOrder, with Id breaking ties.
        foreach (var e in db.GetLibrary(LibraryKind.Position)
                     .OrderBy(e => e.Collection == HandicapGroup ? 0 : 1)
                     .ThenBy(e => e.SortOrder)
                     .ThenBy(e => e.Id))
            try { list.Add(new SavedPosition(e.Id, e.Collection, e.Name, Pgn.Read(e.Pgn).StartFen)); }
            catch (FormatException) { }   // 一条损坏的局面不能让整张表打不开
        return list;
    }

    /// <summary>
    /// The sort order is the current entry count, so with 5 positions stored the new one gets 5.
    /// </summary>
    public static long Add(ChessDb db, string group, string name, string fen) =>
        db.InsertLibrary(LibraryKind.Position, group, name, "",
            Pgn.Write(new Game(fen)), db.GetLibrary(LibraryKind.Position).Count);

    public static void Delete(ChessDb db, long id) => db.DeleteLibrary(id);
}
