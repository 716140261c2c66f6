/*
 * Parses game files with GameFiles and appends each game to a library table, either from a given
 * file list under one group or from a folder tree with one group per directory. ImportFolder calls
 * ImportFiles once for each non-empty directory and merges the counts, the skip messages and the
 * last inserted id.
 */
namespace Chess.Data;

/// Imports game files into a library group.
///
/// Returns (imported, skipped, id) — the id of the last entry inserted.
public static class LibraryImporter
{
    public static (int Imported, List<string> Skipped, long? LastId) ImportFiles(
        ChessDb db, LibraryKind kind, string group, IEnumerable<string> files)
    {
        int imported = 0;
        // Sort order starts at the library's current entry count and rises with each insert, so
        // new games come after existing ones.
        int sort = db.GetLibrary(kind).Count;
        var skipped = new List<string>();
        long? id = null;
        foreach (var path in files)
        {
            var (games, bad) = Chess.Core.GameFiles.Load(path);
            skipped.AddRange(bad);
            foreach (var (g, title) in games)
            {
                // Stays null if no game at all was inserted.
                id = db.InsertLibrary(kind, group, title, g.Root.Comment,
                    Chess.Core.Pgn.Write(g), sort++);
                imported++;
            }
        }
        return (imported, skipped, id);
    }

    /// Whole folder, subfolders included: one group per directory,
    /// named by the directory's own name.
    public static (int Imported, List<string> Skipped, long? LastId) ImportFolder(
        ChessDb db, LibraryKind kind, string folder)
    {
        int imported = 0;
        var skipped = new List<string>();
        long? last = null;
        // The root folder comes first, then subfolders sorted by name, ignoring case.
        foreach (var dir in new[] { folder }.Concat(Chess.Core.GameFiles.SubfoldersIn(folder)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)))
        {
            var files = Chess.Core.GameFiles.FilesIn(dir).ToList();
            if (files.Count == 0) continue;
            var (n, bad, id) = ImportFiles(db, kind, Path.GetFileName(dir), files);
            imported += n;
            skipped.AddRange(bad.Select(b => $"[{Path.GetFileName(dir)}] {b}"));
            // A directory that inserted nothing keeps the earlier id.
            last = id ?? last;
        }
        return (imported, skipped, last);
    }
}
