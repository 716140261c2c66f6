/*
 * Entry point: opens and initialises the database, seeds built-in data, imports the bundled packs
 * behind a splash window only when either one needs it, then loads settings and runs the main
 * window.
 */
using Chess.Data;

namespace Chess.UI;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var db = new ChessDb(ChessDb.DefaultPath);
        db.Initialize();
        SeedData.EnsureSeeded(db);
        SavedPositions.EnsureSeeded(db);
        // 首次启动或资料包更新后才导入，导入期间显示等待窗。
        if (FamousPack.NeedsImport(db) || LibraryPack.NeedsImport(db))
        {
            // The splash is disposed when the block ends, after both imports.
            using var splash = ImportSplash.ShowNow();
            FamousPack.EnsureImported(db);
            LibraryPack.EnsureImported(db);
        }

        var settings = AppSettings.Load(db);
        Application.Run(new MainForm(db, settings));
    }
}
