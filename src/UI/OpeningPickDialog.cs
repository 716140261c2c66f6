/*
 * Lets the player pick a library game for the computer to follow, and shows paper-styled message
 * boxes with custom-painted buttons. In the picker, Fill rebuilds the whole tree from the entries
 * that match the search terms. A sentinel "none" node always comes first, and entries are grouped
 * by kind, then by collection or, when a next-move map is given, by the computer's reply.
 * Selecting a node runs ShowMoves, and Selected and ChoseNone read the node recorded at close
 * before falling back to the live tree. PaperBox stores the clicked button index in _result, which
 * starts at the cancel index, and Show returns it unless the test hook answers first. PaperTheme
 * supplies the shared palette, title font and owner-centering.
 */
using System.Drawing.Drawing2D;
using Chess.Core;
using Chess.Data;

namespace Chess.UI;

/// <summary>单选对话框：从开局库 / 飞刀库里选一局让电脑照谱走。</summary>
internal sealed class OpeningPickDialog : SimpleDialog
{
    /// <summary>
    /// Full candidate list; Fill only filters a view of it and never modifies it.
    /// </summary>
    private readonly List<LibraryEntry> _entries;
    /// <summary>
    /// Maps entry Id to the computer's next move; null in human-vs-computer mode. When set, Fill
    /// indexes it with every shown entry's Id, so each entry needs a key.
    /// </summary>
    private readonly Dictionary<long, string>? _next;
    private readonly TextBox _search;
    private readonly TreeView _tree;
    private readonly TextBox _moves;
    /// <summary>关窗时选中的节点：Mono 关掉对话框后树就不再报告选中项。</summary>
    private TreeNode? _closedOn;

    /// <summary>人机模式：开局库 + 飞刀库选当前开局（null=不指定）。</summary>
    public OpeningPickDialog(ChessDb db, long selectedId)
        : this("选择电脑开局", db.GetLibrary(LibraryKind.Opening).Concat(db.GetLibrary(LibraryKind.Trap)).ToList(),
            next: null, selectedId,
            "电脑照这局的谱走（谱里有变招时，你走变招它也跟着走）；你走出谱以后电脑自己想。")
    { }

    /// <summary>布局模式：从开局库 + 飞刀库筛出“接得上红方前若干步”的几局，按电脑的下一步分组选。</summary>
    public OpeningPickDialog(string movesSoFar, IReadOnlyList<(LibraryEntry Entry, string Next)> candidates, int libraryTotal)
        : this($"选择电脑的后手应对（红方已走 {movesSoFar}）",
            candidates.Select(c => c.Entry).ToList(),
            candidates.ToDictionary(c => c.Entry.Id, c => c.Next), selectedId: 0,
            $"只列出开局库 / 飞刀库（共 {libraryTotal} 局）里接得上红方“{movesSoFar}”的 {candidates.Count} 局，按电脑的下一步分组；"
            + "选一局电脑就照谱应，走出谱以后电脑自己想。选“不指定”电脑自己走。")
    { }

    /// <summary>
    /// Shared by both public constructors: it adds the rows top to bottom, wires the events, then
    /// builds the tree once with the initial selection.
    /// </summary>
    private OpeningPickDialog(string title, List<LibraryEntry> entries, Dictionary<long, string>? next,
        long selectedId, string note) : base(title, 640)
    {
        _entries = entries;
        _next = next;
        _search = AddRow("搜索", new TextBox
        {
            PlaceholderText = "如 铁滑车、八卦阵、屏风马（边打边找）",
        }, 40);
        _tree = AddRow(next == null ? "开局" : "后手应对", new TreeView
        {
            HideSelection = false,
            ShowLines = false,
            FullRowSelect = true,
        }, height: 330);
        _moves = AddRow("着法", new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = Theme.Font(10),
        }, height: 130);
        AddRow("", new Label { Text = note }, height: 40);

        // ChoseNone and Selected are read before Fill clears the nodes, which is what lets the
        // current pick be found again in the rebuilt tree.
        _search.TextChanged += (_, _) => Fill(ChoseNone ? 0 : Selected?.Id ?? -1);
        _tree.AfterSelect += (_, _) => ShowMoves();
        // Captured once on close; after this, Selected and ChoseNone read this node rather than
        // the tree.
        FormClosed += (_, _) => _closedOn = _tree.SelectedNode;
        _tree.NodeMouseDoubleClick += (_, e) =>
        {
            // Only entry nodes accept on double-click; kind, group and "none" nodes do nothing.
            if (e.Node.Tag is LibraryEntry)
            {
                DialogResult = DialogResult.OK;
            }
        };

        Fill(selectedId);
    }

    /// <summary>选中的库局（没选时为 null）。</summary>
    public LibraryEntry? Selected => (_closedOn ?? _tree.SelectedNode)?.Tag as LibraryEntry;

    /// <summary>选了“不指定”哨兵：电脑自己走开局（仅人机模式；布局模式里等于没选）。</summary>
    public bool ChoseNone => (_closedOn ?? _tree.SelectedNode)?.Tag == NoneTag;

    /// <summary>
    /// A private object compared by reference in ChoseNone, so no library entry can be mistaken for
    /// the sentinel.
    /// </summary>
    private static readonly object NoneTag = new();

    /// <summary>“库名 · 局名”。</summary>
    public static string Describe(LibraryEntry entry) =>
        $"{(entry.Kind == LibraryKind.Trap ? "飞刀陷阱" : "开局布阵")} · {entry.Name}";

    private void Fill(long selectId)
    {
        // 按空格分成关键词，每个都要在局名、合集、说明或电脑的下一步里找得到
        string[] terms = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // No terms means All over an empty array is true and every entry is shown. Name,
        // collection and description match case-insensitively, but the next-move text uses the
        // default ordinal Contains. For example, "屏风马 铁滑车" keeps an entry only if each word turns
        // up in some field.
        var shown = _entries.Where(e =>
            terms.All(t => e.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
                || e.Collection.Contains(t, StringComparison.OrdinalIgnoreCase)
                || e.Description.Contains(t, StringComparison.OrdinalIgnoreCase)
                || (_next?.GetValueOrDefault(e.Id)?.Contains(t) ?? false))).ToList();
        // Redraw is suspended while every node is removed and re-added, and EndUpdate resumes it.
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        // Added even when the search matches nothing, so "none" stays selectable at the top.
        var none = _tree.Nodes.Add("不指定（电脑自己走）");
        none.Tag = NoneTag;
        // A selectId of 0 preselects the "none" sentinel. The public constructor for layout mode
        // passes 0, so that dialog opens with "none" selected. The search box passes 0 while
        // "none" is selected, else the current Id, or -1 when nothing is selected, so typing keeps
        // the current pick when it is still shown and otherwise leaves the tree with no selection.
        TreeNode? toSelect = selectId == 0 ? none : null;
        // Openings are listed before traps. A kind with no shown entries gets no node.
        foreach (LibraryKind kind in new[] { LibraryKind.Opening, LibraryKind.Trap })
        {
            // Where keeps _entries order. GroupBy, and the stable OrderByDescending in layout
            // mode, keep groups with equal counts in order of first appearance.
            var group = shown.Where(e => e.Kind == kind).ToList();
            if (group.Count == 0)
            {
                continue;
            }
            var kindNode = _tree.Nodes.Add($"{(kind == LibraryKind.Opening ? "开局布阵" : "飞刀陷阱")}（{group.Count}）");
            // 布局模式：按电脑的下一步分组，局数多的组在前；
            // 否则按所属合集分组
            var byNext = _next == null
                ? group.GroupBy(e => e.Collection.Length > 0 ? e.Collection.Replace("/", " · ") : "未分组").ToList()
                : group.GroupBy(e => "应 " + _next[e.Id]).OrderByDescending(g => g.Count()).ToList();
            foreach (var series in byNext)
            {
                // Group label carries its size, e.g. "应 X（3）" in layout mode.
                var seriesNode = kindNode.Nodes.Add($"{series.Key}（{series.Count()}）");
                foreach (LibraryEntry entry in series)
                {
                    // 布局模式：局名后面带上所属合集
                    TreeNode node = seriesNode.Nodes.Add(_next == null || entry.Collection.Length == 0 ? entry.Name : $"{entry.Name}（{entry.Collection.Replace("/", " · ")}）");
                    // The tag is what Selected, ShowMoves, ValidateInput and the double-click
                    // handler read.
                    node.Tag = entry;
                    // If several entries share the requested Id, the last one added wins.
                    if (entry.Id == selectId)
                    {
                        toSelect = node;
                    }
                }
                // With 300 shown entries in layout mode the group nodes stay collapsed and only
                // the kind nodes open. With 80 shown entries every group opens.
                if (shown.Count <= 120 || (kind == LibraryKind.Opening && terms.Length == 0 && _next == null))
                {
                    seriesNode.Expand();      // 匹配少（或开局库没搜索）就摊开
                }
            }
            kindNode.Expand();
        }
        // Opens the selected entry's group even when the rule above left it collapsed. The "none"
        // node has no parent, so nothing happens.
        toSelect?.Parent?.Expand();
        _tree.EndUpdate();
        // Set after EndUpdate so the node is scrolled into view on a drawn tree.
        _tree.SelectedNode = toSelect;
        toSelect?.EnsureVisible();
        // Called directly as well, covering the case where assigning the selection raises no
        // AfterSelect, such as when nothing is selected.
        ShowMoves();
    }

    private void ShowMoves()
    {
        // Group, kind and "none" nodes give a null entry, which clears the box.
        LibraryEntry? entry = Selected;
        if (entry == null)
        {
            _moves.Text = "";
            return;
        }
        // The description, if any, comes first and is followed by a blank line, then the formatted
        // move list.
        try
        {
            string header = entry.Description.Length > 0 ? entry.Description + "\r\n\r\n" : "";
            _moves.Text = header + LibraryPage.FormatMoves(Pgn.Read(entry.Pgn));
        }
        catch (FormatException ex)
        {
            // A PGN that fails to parse shows the parser's message in the box. Other exception
            // types are not caught here.
            _moves.Text = "棋谱无法解析：" + ex.Message;
        }
    }

    protected override bool ValidateInput()
    {
        // An actual entry or the "none" sentinel passes. A kind or group node, or no selection,
        // warns and returns false.
        if (Selected != null || ChoseNone)
        {
            return true;
        }
        Warn("请选一局开局或飞刀，或者选最上面的“不指定（电脑自己走）”。");
        return false;
    }

    /// <summary>测试用：模拟在搜索框里打字。</summary>
    internal void SearchForTest(string text) => _search.Text = text;

    /// <summary>测试用：模拟点一下第一局。</summary>
    internal void SelectFirstForTest() => _tree.SelectedNode =
        _tree.Nodes.Cast<TreeNode>().SelectMany(t => t.Nodes.Cast<TreeNode>()).SelectMany(g => g.Nodes.Cast<TreeNode>()).FirstOrDefault();

    /// <summary>测试用：树里挂着的局数。</summary>
    internal int EntryCountForTest =>
        _tree.Nodes.Cast<TreeNode>().SelectMany(t => t.Nodes.Cast<TreeNode>()).Sum(g => g.Nodes.Count);

    /// <summary>测试用：树里各分组的名字。</summary>
    internal IEnumerable<string> GroupNamesForTest =>
        _tree.Nodes.Cast<TreeNode>().SelectMany(t => t.Nodes.Cast<TreeNode>()).Select(g => g.Text);
}

/// <summary>提示框和按钮共用的纸面配色、楷体字和居中方法。</summary>
internal static class PaperTheme
{
    /// <summary>
    /// Returns a new bold, pixel-sized font built from the first installed name on every call;
    /// callers dispose it, as CardPanel does.
    /// </summary>
    public static Font KaiTi(float px) => new(Theme.FirstInstalledFont("KaiTi", "楷体", "SimSun"), px, FontStyle.Bold, GraphicsUnit.Pixel);

    /// <summary>
    /// Centers the dialog on the owner's bounds, then clamps it into the working area of the
    /// owner's screen. Math.Max keeps the clamp's upper bound at or above the lower bound when the
    /// dialog is bigger than the area. Example: area 0–1920, owner X 1700 width 400, dialog width
    /// 600: center 1700+(400−600)/2 = 1600, clamped to 1920−600 = 1320.
    /// </summary>
    public static void CenterOnOwner(Form dialog)
    {
        var owner = dialog.Owner;
        // With no owner or a minimized owner, the dialog keeps its own StartPosition.
        if (owner == null || owner.WindowState == FormWindowState.Minimized)
        {
            return;
        }
        var area = Screen.FromControl(owner).WorkingArea;
        var bounds = owner.Bounds;
        int x = Math.Clamp(bounds.X + (bounds.Width - dialog.Width) / 2, area.X, Math.Max(area.X, area.Right - dialog.Width));
        int y = Math.Clamp(bounds.Y + (bounds.Height - dialog.Height) / 2, area.Y, Math.Max(area.Y, area.Bottom - dialog.Height));
        // Manual is needed for the Location set next to be used.
        dialog.StartPosition = FormStartPosition.Manual;
        dialog.Location = new Point(x, y);
    }
    /// <summary>
    /// Shared palette: Back for form and card-panel backgrounds, Card for card and plain-button
    /// fill, Bar for the button row, Edge for borders, Rule for the title divider, Ink for text,
    /// Faded for disabled text, Seal for titles, Pill for primary buttons.
    /// </summary>
    public static readonly Color Back = Color.FromArgb(252, 246, 233);
    public static readonly Color Card = Color.FromArgb(255, 251, 242);
    public static readonly Color Bar = Color.FromArgb(244, 234, 212);
    public static readonly Color Edge = Color.FromArgb(214, 170, 100);
    public static readonly Color Rule = Color.FromArgb(232, 210, 172);
    public static readonly Color Ink = Color.FromArgb(92, 62, 34);
    public static readonly Color Faded = Color.FromArgb(150, 120, 90);
    public static readonly Color Seal = Color.FromArgb(200, 30, 26);
    public static readonly Color Pill = Color.FromArgb(214, 64, 52);
}

/// <summary>按钮：圆角胶囊，主按钮珊瑚红、其余米色，自绘；有焦点时描边加粗。</summary>
internal sealed class PaperButton : Button
{
    /// <summary>
    /// True while the pointer is over the button; OnPaint then uses a lighter hover fill.
    /// </summary>
    private bool _hot;

    public PaperButton(string text, bool primary = false)
    {
        Text = text;
        Primary = primary;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Theme.Font(12, FontStyle.Bold);
        Cursor = Cursors.Hand;
        Height = Theme.S(40);
        // Text width plus S(40) of padding, but never narrower than S(104).
        Width = Math.Max(Theme.S(104), TextRenderer.MeasureText(text, Font).Width + Theme.S(40));
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
    }

    public bool Primary { get; }

    /// <summary>
    /// Invalidate forces a repaint so the hover fill appears at once.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's color makes the corners outside the pill blend into the row.
        // Bar is used when there is no parent.
        g.Clear(Parent?.BackColor ?? PaperTheme.Bar);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset so the outline stroke is not clipped at the control's right and bottom edges.
        var rect = new RectangleF(Theme.S(1), Theme.S(1), Width - Theme.S(2) - 1, Height - Theme.S(2) - 1);
        Color fill = Primary
            ? (_hot ? Color.FromArgb(228, 80, 66) : PaperTheme.Pill)
            : (_hot ? Color.FromArgb(255, 248, 232) : PaperTheme.Card);
        // A radius of half the height gives fully round ends.
        using (var path = Theme.RoundRect(rect, rect.Height / 2))
        using (var brush = new SolidBrush(Enabled ? fill : Color.FromArgb(236, 228, 212)))
        {
            g.FillPath(brush, path);
            // The focused button gets a thicker border, which is how the default button looks on
            // open.
            using var pen = new Pen(Primary ? Color.FromArgb(178, 40, 30) : PaperTheme.Edge, Focused ? Theme.S(2) : Theme.S(1.2f));
            g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, Text, Font, Rectangle.Round(rect),
            !Enabled ? PaperTheme.Faded : (Primary ? Color.White : PaperTheme.Ink),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

}

/// <summary>纸面风格的提示/询问框（替换系统 MessageBox）：PaperBox.Show(this, 标题, 内容, 按钮…) / PaperBox.Ask(this, 标题, 内容, "是的")。</summary>
internal sealed class PaperBox : Form
{
    /// <summary>
    /// When set, Show skips the form entirely and returns whatever this returns for the title and
    /// message.
    /// </summary>
    internal static Func<string, string, int>? AnswerForTest { get; set; }

    /// <summary>
    /// The first button is default and the last is cancel, matching Show's defaults.
    /// </summary>
    internal static Form CreateForTest(string title, string message, string[] buttons) =>
        new PaperBox(title, message, buttons, 0, buttons.Length - 1, 0);

    /// <summary>
    /// Starts as the cancel index, so closing by the title bar, Esc or timeout reports cancel.
    /// </summary>
    private int _result;

    private PaperBox(string title, string message, string[] buttons, int defaultIndex, int cancelIndex, int timeoutSeconds = 0)
    {
        _result = cancelIndex;
        Text = title;
        Icon = AppIcon.Create();
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = PaperTheme.Back;
        Font = Theme.Font(13);
        // Wide enough for all buttons in one row; otherwise the flow row wraps the leftmost one out of sight.
        int formW = Math.Max(Theme.S(480), buttons.Sum(b => new PaperButton(b).Width + Theme.S(10)) + Theme.S(28));
        Font bodyFont = Theme.Font(13.5f);
        // Measures at card width minus S(56), slightly narrower than the card width minus S(52)
        // that CardPanel draws text in.
        int innerW = formW - Theme.S(28) - Theme.S(56);
        int textH = TextRenderer.MeasureText(message, bodyFont, new Size(innerW, 0), TextFormatFlags.WordBreak).Height;
        // S(76) is where CardPanel starts the body text, and S(24) is left below it.
        int cardH = Theme.S(76) + textH + Theme.S(24);

        var card = new CardPanel(title, message, bodyFont)
        {
            Location = new Point(Theme.S(14), Theme.S(14)),
            Size = new Size(formW - Theme.S(28), cardH),
        };
        // Right-to-left flow puts the first-added control at the right. With ["确定","取消"], 取消 is
        // added first, lands rightmost, and the buttons read in array order left to right.
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = Theme.S(64),
            Padding = Theme.S(14, 12, 14, 12),
            BackColor = PaperTheme.Bar,
        };
        PaperButton? cancel = null;
        for (int i = buttons.Length - 1; i >= 0; i--)
        {
            // A for-loop variable is shared across iterations, so each click handler captures its
            // own copy.
            int index = i;
            var button = new PaperButton(buttons[i], primary: i == defaultIndex)
            {
                Margin = Theme.S(10, 0, 0, 0),
            };
            button.Click += (_, _) => { _result = index; Close(); };
            row.Controls.Add(button);
            // Enter triggers AcceptButton and Esc triggers CancelButton. The cancel button is kept
            // for the countdown.
            if (i == defaultIndex) AcceptButton = button;
            if (i == cancelIndex) CancelButton = cancel = button;
        }
        Controls.Add(card);
        Controls.Add(row);
        // Top margin, card, gap, then the docked button row.
        ClientSize = new Size(formW, Theme.S(14) + cardH + Theme.S(14) + row.Height);
        Shown += OnShown;
        // A cancelIndex outside the button range leaves cancel null, so no countdown runs.
        if (timeoutSeconds > 0 && cancel != null)
        {
            StartCountdown(cancel, timeoutSeconds);
        }
    }

    /// <summary>
    /// Focusing the default button on show gives it the thick focused border.
    /// </summary>
    private void OnShown(object? sender, EventArgs e) => (AcceptButton as Control)?.Focus();

    /// <summary>
    /// Each tick lowers the count shown on the cancel button. At zero the box closes with _result
    /// still at the cancel index. With 3 seconds it shows (3), (2), (1), (0), then closes.
    /// </summary>
    private void StartCountdown(PaperButton cancel, int seconds)
    {
        string baseText = cancel.Text;
        int left = seconds;
        // 先按两位数的宽度把按钮定死，免得秒数变化时按钮宽度跟着跳
        cancel.Width = Math.Max(cancel.Width, TextRenderer.MeasureText(baseText + "（00）", cancel.Font).Width + Theme.S(40));
        cancel.Text = $"{baseText}（{left}）";
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            cancel.Text = $"{baseText}（{--left}）";
            if (left <= 0) { timer.Stop(); Close(); }
        };
        // Counting starts when the box is visible, not when it is built. The timer is disposed on
        // close.
        Shown += (_, _) => timer.Start();
        FormClosed += (_, _) => timer.Dispose();
    }

    /// <summary>返回点到的按钮下标（没点到时是取消按钮的下标）。</summary>
    public static int Show(IWin32Window owner, string title, string message, string[] buttons,
        int defaultIndex = 0, int cancelIndex = -1, int timeoutSeconds = 0)
    {
        // A negative cancelIndex means the last button.
        if (cancelIndex < 0) { cancelIndex = buttons.Length - 1; }
        // The hook takes priority over showing any form, and it never sees the button labels.
        if (AnswerForTest is var answer && answer != null)
        {
            return answer(title, message);
        }
        using var box = new PaperBox(title, message, buttons, defaultIndex, cancelIndex, timeoutSeconds);
        if (owner is Form)
        {
            // Only Form owners are re-centered at Load. Other owners rely on CenterParent.
            box.Load += (_, _) => PaperTheme.CenterOnOwner(box);
        }
        box.ShowDialog(owner);
        // Read after ShowDialog returns and before the using disposes the box.
        return box._result;
    }

    /// <summary>是/否询问，返回是不是点了确定按钮。defaultNo 把焦点默认在否上（删除之类的动作用）。</summary>
    public static bool Ask(IWin32Window owner, string title, string message,
        string yes = "确定", string no = "取消", bool defaultNo = false, int timeoutSeconds = 0)
        => Show(owner, title, message, new[] { yes, no }, defaultNo ? 1 : 0, cancelIndex: 1, timeoutSeconds) == 0;

    /// <summary>只有一个按钮的提示，点“知道了”关闭。</summary>
    public static void Tell(IWin32Window owner, string title, string message, string ok = "知道了")
        => Show(owner, title, message, new[] { ok }, defaultIndex: 0, cancelIndex: 0);

    /// <summary>朱红标题 + 一条横线 + 正文，外边一圈圆角描边。</summary>
    private sealed class CardPanel : Control
    {
        private readonly string _title;
        private readonly string _message;
        private readonly Font _body;

        public CardPanel(string title, string message, Font body)
        {
            _title = title;
            _message = message;
            _body = body;
            DoubleBuffered = true;
            BackColor = PaperTheme.Back;
        }

        /// <summary>
        /// Paints the rounded card, the title in KaiTi, a divider at S(64), then the wrapped body
        /// text from S(76), matching the height PaperBox measured.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var body = new RectangleF(Theme.S(1), Theme.S(1), Width - Theme.S(2) - 1, Height - Theme.S(2) - 1);
            using (var path = Theme.RoundRect(body, Theme.S(10)))
            using (var brush = new SolidBrush(PaperTheme.Card))
            using (var pen = new Pen(PaperTheme.Edge, Theme.S(2)))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }

            // Title, divider and body share a column inset S(26) from each side.
            float x = Theme.S(26);
            float right = Width - Theme.S(26);
            // The title font is created and disposed on every paint.
            using (var title = PaperTheme.KaiTi(Theme.S(28)))
            using (var red = new SolidBrush(PaperTheme.Seal))
                g.DrawString(_title, title, red, new RectangleF(x - Theme.S(2), Theme.S(16), right - x, Theme.S(40)));

            using (var rule = new Pen(PaperTheme.Rule, Theme.S(1.5f)))
                g.DrawLine(rule, x, Theme.S(64), right, Theme.S(64));

            // The body fills from S(76) down to S(10) above the bottom edge.
            TextRenderer.DrawText(g, _message, _body,
                new Rectangle((int)x, Theme.S(76), (int)(right - x), Height - Theme.S(86)),
                PaperTheme.Ink, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
