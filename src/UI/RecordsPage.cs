/*
 * Shows the games stored in ChessDb in a grid, with each row tagged with its record. Toolbar
 * actions work on the selected row. Open parses the stored PGN into a Game and raises
 * OpenRequested, export writes the PGN to a file, and delete asks for confirmation and removes the
 * game from the database. Import reads the chosen files through GameFiles, inserts every game they
 * yield and shows a summary. Each change is followed by Reload, which rebuilds the grid from the
 * database.
 */
using System.Text;
using Chess.Core;
using Chess.Data;

namespace Chess.UI;

/// <summary>本机对局棋谱的保存 / 浏览 / 导入 / 导出（SQLite 历史记录）。</summary>
internal sealed class RecordsPage : UserControl
{
    private readonly ChessDb _db;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };

    public RecordsPage(ChessDb db)
    {
        _db = db;
        BackColor = Theme.Window; Dock = DockStyle.Fill;

        var toolbar = new ButtonBar();
        toolbar.Add("\uE8E5", "打开", OpenSelected, ButtonKind.Primary);
        toolbar.Add("\uE8B5", "导入 PGN", Import, ButtonKind.Flat);
        toolbar.Add("\uEDE1", "导出 PGN", ExportSelected, ButtonKind.Flat);
        toolbar.Add("\uE74D", "删除", DeleteSelected, ButtonKind.Flat);
        toolbar.Add("\uE72C", "刷新", Reload, ButtonKind.Flat);

        var panel = new CardPanel { Dock = DockStyle.Fill, Padding = Theme.S(8, 8, 8, 8) };
        Theme.StyleGrid(_grid); _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "标题", FillWeight = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "红方", FillWeight = 14 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "黑方", FillWeight = 14 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "结果", FillWeight = 10 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "步数", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "更新时间", FillWeight = 20 });
        _grid.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
        panel.Controls.Add(_grid);

        Controls.Add(panel);
        Controls.Add(toolbar);
        Controls.Add(new PageHeader("棋谱修炼", "保存过的对局。双击打开回看；可导入 / 导出通用 PGN 棋谱（中文、ICCS 着法均可）。"));
        Reload();
    }

    /// <summary>双击 / 「打开」：把棋谱载入主窗口回看。</summary>
    public event Action<Game>? OpenRequested;

    public void Reload()
    {
        _grid.Rows.Clear();
        foreach (var r in _db.GetGames())
        {
            // Any value other than the three PGN result strings, such as "*", is shown as
            // unfinished.
            var result = r.Result switch { "1-0" => "红胜", "0-1" => "黑胜", "1/2-1/2" => "和棋", _ => "未结束" };
            // Rows.Add returns the new row's index, which is used to attach the record. An empty
            // title falls back to the Id, so Id 7 shows as "对局 #7".
            _grid.Rows[_grid.Rows.Add(r.Title.Length > 0 ? r.Title : $"对局 #{r.Id}", r.Red, r.Black, result, r.PlyCount, r.UpdatedAt.ToString("yyyy-MM-dd HH:mm"))].Tag = r;
        }
    }

    /// <summary>
    /// Each row carries its record in Tag, so it still maps to it after the user sorts by a column
    /// header; a missing row gives null.
    /// </summary>
    private GameRecord? Selected => _grid.CurrentRow?.Tag as GameRecord;

    private static Game ToGame(GameRecord r)
    {
        // An empty PGN gives a blank Game instead of being parsed.
        var g = r.Pgn.Length > 0 ? Pgn.Read(r.Pgn) : new Game();
        g.DbId = r.Id;   // 回看载入时记下 DB Id，重新载入仍能 UPDATE
        return g;
    }

    private void OpenSelected()
    {
        if (Selected is not { } r) return;
        // A FormatException raised while converting or opening is shown in a message box. Other
        // exceptions are not caught here.
        try { OpenRequested?.Invoke(ToGame(r)); }
        catch (FormatException ex) { PaperBox.Tell(FindForm(), "打开棋谱", "棋谱无法解析：" + ex.Message, "知道了"); }
    }

    private void ExportSelected()
    {
        if (Selected is not { } r) return;
        // Splitting on invalid filename characters and joining the pieces removes those
        // characters, so a title of "A/B:C" becomes "ABC.pgn".
        using var dlg = new SaveFileDialog
        {
            Title = "导出棋谱", Filter = "PGN 棋谱 (*.pgn)|*.pgn",
            FileName = string.Concat((r.Title.Length > 0 ? r.Title : "棋谱").Split(Path.GetInvalidFileNameChars())) + ".pgn"
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The file is written as UTF-8 with a BOM. A record with no PGN exports a blank game
        // written as PGN.
        File.WriteAllText(dlg.FileName, r.Pgn.Length > 0 ? r.Pgn : Pgn.Write(new Core.Game()), new UTF8Encoding(true));
    }

    private void DeleteSelected()
    {
        if (Selected is not { } r) return;
        // The prompt names the game by title, or by "#" and the Id when the title is empty.
        // Nothing is deleted unless the user confirms.
        if (!PaperBox.Ask(FindForm(), "删除", $"删除棋谱「{(r.Title.Length > 0 ? r.Title : "#" + r.Id)}」？", "删除", "取消")) return;
        _db.DeleteGame(r.Id);
        // Reloading after delete keeps the grid aligned with the database.
        Reload();
    }

    private void Import()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "导入棋谱", Filter = "棋谱文件 (*.pgn;*.txt;*.dpxq)|*.pgn;*.txt;*.dpxq|所有文件 (*.*)|*.*", Multiselect = true
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        int ok = 0; var errors = new List<string>();
        foreach (var path in dlg.FileNames)
        {
            // 文件级格式解析见 GameFiles
            var (games, fileErrors) = GameFiles.Load(path);
            // Errors from all files are collected, and the games a file did yield are still
            // inserted even if that file reported errors.
            errors.AddRange(fileErrors);
            foreach (var (g, gTitle) in games)
            {
                // Missing headers are stored as an empty name and a "*" result, and the grid shows
                // "*" as unfinished.
                g.Headers.TryGetValue("Red", out var red); g.Headers.TryGetValue("Black", out var black); g.Headers.TryGetValue("Result", out var res);
                // The stored PGN is rewritten by Pgn.Write, not copied from the file text. The
                // ICCS main line is stored alongside it.
                _db.InsertGame(gTitle, red ?? "", black ?? "", res ?? "*", g.MainLineIccs(), Pgn.Write(g));
                ok++;
            }
        }
        // The grid is reloaded once, after every selected file has been processed.
        Reload();
        ShowImportSummary(FindForm(), ok, errors);
    }

    /// <summary>导入结果摘要（供本页与软件大厅复用）。</summary>
    public static void ShowImportSummary(IWin32Window? owner, int ok, List<string> errors)
    {
        var msg = $"成功导入 {ok} 局。";
        // At most ten error lines are listed, but the count covers them all. With 13 errors the
        // message reports 13, lists 10 and ends with "……".
        if (errors.Count > 0) msg += $"\n失败 {errors.Count} 局：\n" + string.Join("\n", errors.Take(10)) + (errors.Count > 10 ? "\n……" : "");
        PaperBox.Tell(owner, "导入", msg, "知道了");
    }
}
