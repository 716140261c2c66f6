/*
 * Small input dialogs built on SimpleDialog's AddRow helper: a one-line text prompt, the library
 * entry editor and the save-game form. Each one exposes its field values as trimmed text.
 */
using Chess.Core;

namespace Chess.UI;

/// <summary>一行文字的输入框：TextPromptDialog.Ask(窗口, 标题, 提示, 初始文字)，取消返回 null。</summary>
internal sealed class TextPromptDialog : SimpleDialog
{
    private readonly TextBox _text;

    private TextPromptDialog(string title, string prompt, string initial) : base(title, 520)
    {
        AddRow("", new Label { Text = prompt, ForeColor = PaperTheme.Ink }, 32);
        _text = AddRow("", new TextBox { Text = initial }, 40);
    }

    public static string? Ask(IWin32Window? owner, string title, string prompt, string initial)
    {
        using var dialog = new TextPromptDialog(title, prompt, initial);
        // The text is read before the using block disposes the dialog. Any result other than OK
        // gives null.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._text.Text.Trim() : null;
    }
}

/// <summary>库里一局的名称、分组和说明（添加 / 编辑）。</summary>
internal sealed class LibraryEntryDialog : SimpleDialog
{
    private readonly TextBox _name, _description;
    private readonly ComboBox _collection;

    public LibraryEntryDialog(string title, string name, string collection, string description, IEnumerable<string> collections)
        : base(title, 560)
    {
        _name = AddRow("名称", new TextBox { Text = name }, 40);
        _collection = AddRow("分组", new ComboBox(), 40);
        // Empty and duplicate group names are left out of the list. The text is set afterwards, so
        // it may be a name that is not among the listed groups.
        foreach (var c in collections.Where(c => c.Length > 0).Distinct()) _collection.Items.Add(c);
        _collection.Text = collection;
        _description = AddRow("说明", new TextBox { Text = description, Multiline = true, ScrollBars = ScrollBars.Vertical }, 110);
    }

    public string EntryName => _name.Text.Trim();
    public string Collection => _collection.Text.Trim();
    public string Description => _description.Text.Trim();

    protected override bool ValidateInput()
    {
        // Only an empty trimmed name blocks the dialog, with a warning. Group and description may
        // be left empty.
        if (EntryName.Length > 0) return true;
        Warn("请填写名称。");
        return false;
    }
}

/// <summary>保存对局前填标题、双方和结果。</summary>
internal sealed class SaveGameDialog : SimpleDialog
{
    /// <summary>
    /// Combo items are added in this order, so the selected index is also an index into this table.
    /// </summary>
    private static readonly (string Key, string Label)[] Results =
        [("1-0", "红胜"), ("0-1", "黑胜"), ("1/2-1/2", "和棋"), ("*", "未结束")];

    private readonly TextBox _title, _red, _black;
    private readonly ComboBox _result;

    public SaveGameDialog(Game game, string suggestedResult) : base("保存对局", 520)
    {
        string H(string key) => game.Headers.TryGetValue(key, out var v) ? v : "";
        // An existing Event header is kept as the title. Otherwise the title defaults to the
        // current local date and time.
        _title = AddRow("标题", new TextBox { Text = H("Event").Length > 0 ? H("Event") : $"对局 {DateTime.Now:yyyy-MM-dd HH:mm}" }, 40);
        _red = AddRow("红方", new TextBox { Text = H("Red") }, 40);
        _black = AddRow("黑方", new TextBox { Text = H("Black") }, 40);
        _result = AddRow("结果", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 40);
        foreach (var (_, label) in Results) _result.Items.Add(label);
        int index = Array.FindIndex(Results, r => r.Key == suggestedResult);
        // A suggested result that matches no key selects the last entry, the unfinished marker.
        _result.SelectedIndex = index >= 0 ? index : Results.Length - 1;
    }

    public string GameTitle => _title.Text.Trim();
    public string Red => _red.Text.Trim();
    public string Black => _black.Text.Trim();
    /// <summary>
    /// Math.Max turns -1 (nothing selected) into the first entry.
    /// </summary>
    public string Result => Results[Math.Max(0, _result.SelectedIndex)].Key;
}
