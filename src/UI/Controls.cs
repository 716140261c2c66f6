/*
 * Small owner-drawn controls shared by the pages: a toggle switch, a turn status label, a tab
 * strip, a card background, a button row, a page header, a logo header and a level combo painter.
 * Several of them clear to their parent's or their own back colour and then paint everything
 * themselves. CardPanel.PaintCard is also used by AiSummaryPanel so that it looks like the same
 * card. ToggleSwitch and TabStrip raise their change events only when the value really changes.
 */
using System.Drawing.Drawing2D;
using Chess.Core;
using Chess.Data;

namespace Chess.UI;

/// <summary>顶栏的拨动开关：胶囊滑轨 + 圆钮 + 文字，点一下切换。</summary>
internal sealed class ToggleSwitch : Control
{
    private bool _checked;

    public ToggleSwitch(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        // Like IconButton, a click never takes keyboard focus away from the board.
        SetStyle(ControlStyles.Selectable, false);
        Text = text;
        Font = Theme.Font(11.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        Height = Theme.S(40);
        // S(56) covers the track, its left margin and the gap before the text. The measured label
        // width is added to that.
        Width = Theme.S(56) + TextRenderer.MeasureText(text, Font).Width;
    }

    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // A real change goes through SetSilently for the repaint and then raises
            // CheckedChanged. Setting the same value does neither.
            if (_checked == value) return;
            SetSilently(value);
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>只改显示的状态，不发 CheckedChanged（程序同步状态时用）。</summary>
    public void SetSilently(bool value)
    {
        if (_checked == value) return;
        _checked = value;
        Invalidate();
    }

    protected override void OnClick(EventArgs e)
    {
        // A user click goes through the Checked setter, so, unlike SetSilently, it raises
        // CheckedChanged.
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The whole area is cleared to the parent's colour, so the switch blends into whatever it
        // sits on.
        g.Clear(Parent?.BackColor ?? Theme.Window);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var track = new RectangleF(Theme.S(2f), (Height - Theme.S(24f)) / 2, Theme.S(44f), Theme.S(24f));
        Color on = Enabled ? PaperTheme.Seal : Color.FromArgb(214, 170, 160);
        Color off = Enabled ? Color.FromArgb(214, 200, 176) : Color.FromArgb(230, 222, 208);
        using (var path = Theme.RoundRect(track, track.Height / 2))
        using (var fill = new SolidBrush(_checked ? on : off))
            g.FillPath(fill, path);
        float knob = track.Height - Theme.S(6f);
        // The knob is S(6) smaller than the track height. It sits S(3) in from the left end when
        // off and from the right end when on.
        float x = _checked ? track.Right - Theme.S(3f) - knob : track.X + Theme.S(3f);
        // The shade is placed at S(4) below the track top instead of the knob's S(3), so it peeks
        // out under the white knob as a shadow.
        using (var shade = new SolidBrush(Color.FromArgb(50, 80, 40, 10)))
            g.FillEllipse(shade, x, track.Y + Theme.S(4f), knob, knob);
        using (var white = new SolidBrush(Color.White))
            g.FillEllipse(white, x, track.Y + Theme.S(3f), knob, knob);
        var textRect = new Rectangle((int)track.Right + Theme.S(8), 0, Width - (int)track.Right - Theme.S(8), Height);
        TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? Theme.Text : Color.FromArgb(170, 160, 145),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}

/// <summary>状态行：轮到哪一方时，在文字前画一枚帅 / 将作为行棋方标记。</summary>
internal sealed class TurnStatusLabel : Label
{
    /// <summary>返回行棋方（0 红 1 黑）；返回 null 时不画标记，只显示文字。</summary>
    public Func<int?>? SideToMove { get; set; }
    public Func<BoardStyle>? StyleProvider { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int? side = SideToMove?.Invoke();
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
            | (AutoEllipsis ? TextFormatFlags.EndEllipsis : 0);
        // The king marker's radius is 30% of the height, followed by an S(8) gap. With no side to
        // move, both are zero and only the text is laid out.
        float r = side is null ? 0 : Height * 0.3f;
        int gap = side is null ? 0 : Theme.S(8);
        int room = Math.Max(1, Width - Padding.Horizontal - (int)(r * 2) - gap);
        // 一行放不下就按比例缩小字号（半磅一档），整句都留在标签里。
        var font = Font;
        int natural = TextRenderer.MeasureText(g, Text, font, Size.Empty, flags).Width;
        // Text that is too wide has its size scaled by room / natural, rounded down to a half
        // point and kept at 6 or more. For example, 11 pt text 300 wide with 200 of room gives 11
        // × 200 / 300 ≈ 7.33, which becomes 7.
        if (natural > room) font = Theme.Font(Math.Max(6f, (float)Math.Floor(Font.Size * room / natural * 2) / 2), Font.Style);
        // The text is measured again at the chosen size and still capped at the room, because the
        // rounded size is only an estimate.
        int textWidth = Math.Min(TextRenderer.MeasureText(g, Text, font, Size.Empty, flags).Width, room);
        // The marker, gap and text are centred together as one group across the label.
        float left = (Width - (r * 2 + gap + textWidth)) / 2;
        if (side is int s)
            PieceRenderer.Draw(g, new PointF(left + r, Height / 2f), r, Piece.Make(s, Piece.King), false,
                StyleProvider?.Invoke() ?? BoardStyle.Wood);
        TextRenderer.DrawText(g, Text, font, new Rectangle((int)(left + r * 2 + gap), 0, textWidth, Height), ForeColor, flags);
    }
}

/// <summary>卡片顶上的选项卡条：等宽的几个标签，选中的朱红加下划线。</summary>
internal sealed class TabStrip : Control
{
    private readonly string[] _tabs;
    private int _selected;
    /// <summary>
    /// A value of -1 means the pointer is over no tab.
    /// </summary>
    private int _hover = -1;

    public TabStrip(string[] tabs)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        _tabs = tabs;
        BackColor = Theme.Card;
        Font = Theme.Font(11f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        Height = Theme.S(40);
    }

    public event EventHandler? SelectedIndexChanged;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // The strip repaints and raises SelectedIndexChanged only on an actual change.
            if (_selected == value) return;
            _selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Maps x to an equal-width cell by integer division. The result is clamped, so positions at or
    /// past the edges still pick the first or last tab. For example, 3 tabs across 300 put x = 250
    /// at 250 × 3 / 300 = 2. It returns -1 only when the strip has no width.
    /// </summary>
    private int TabAt(int x) => Width <= 0 ? -1 : Math.Clamp(x * _tabs.Length / Width, 0, _tabs.Length - 1);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int tab = TabAt(e.X);
        if (tab != _hover) { _hover = tab; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && TabAt(e.X) >= 0) SelectedIndex = TabAt(e.X);
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var rule = new Pen(Theme.Border))
            g.DrawLine(rule, 0, Height - 1, Width, Height - 1);
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Cell edges use the same integer division as TabAt, so the drawn cells match
            // hit-testing and together cover the full width.
            int x = i * Width / _tabs.Length, w = (i + 1) * Width / _tabs.Length - x;
            var color = i == _selected ? PaperTheme.Seal : i == _hover ? Theme.Text : Theme.TextMuted;
            TextRenderer.DrawText(g, _tabs[i], Font, new Rectangle(x, 0, w, Height - Theme.S(4)), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            if (i != _selected) continue;
            using var bar = new SolidBrush(PaperTheme.Seal);
            // The underline is 60% of the cell wide, centred, and lies along the bottom S(4).
            using var path = Theme.RoundRect(new RectangleF(x + w * 0.2f, Height - Theme.S(4f), w * 0.6f, Theme.S(4f)), Theme.S(2f));
            g.FillPath(bar, path);
        }
    }
}

/// <summary>圆角白卡片：页面上分块的底板，子控件用 Theme.Card 做底色就和它连成一片。</summary>
internal sealed class CardPanel : Panel
{
    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card;
    }

    /// <summary>
    /// Drawing the card in the background pass lets child controls paint over it as usual.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => PaintCard(e.Graphics, this);

    /// <summary>在 control 上画卡片底板：外面是父控件底色，里面是 control 的底色，细边框。</summary>
    internal static void PaintCard(Graphics g, Control control)
    {
        // Clearing to the parent's colour first makes the area outside the rounded corners match
        // the card's surroundings.
        g.Clear(control.Parent?.BackColor ?? Theme.Window);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset and the 1.5 reduction keep the 1-wide border within the control's
        // bounds.
        using var path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, control.Width - 1.5f, control.Height - 1.5f), Theme.S(10f));
        using (var fill = new SolidBrush(control.BackColor))
            g.FillPath(fill, path);
        using var pen = new Pen(Theme.Border);
        g.DrawPath(pen, path);
    }
}

/// <summary>页面底部的一排按钮。</summary>
internal sealed class ButtonBar : FlowLayoutPanel
{
    public ButtonBar()
    {
        Dock = DockStyle.Bottom;
        Height = Theme.S(64);
        Padding = Theme.S(0, 12, 0, 4);
        BackColor = Theme.Window;
        // With wrapping off, the buttons stay on one row from left to right, each with an S(10)
        // right margin.
        WrapContents = false;
    }

    public IconButton Add(string glyph, string text, Action onClick, ButtonKind kind)
    {
        var button = new IconButton(glyph, text, kind) { Height = Theme.S(44), Margin = Theme.S(0, 0, 10, 0) }.FitWidth(96);
        // The caller's action is wrapped so it runs on Click without the sender and event
        // arguments.
        button.Click += (_, _) => onClick();
        Controls.Add(button);
        return button;
    }
}

/// <summary>页眉：朱红竖条 + 大标题，下面一段说明（按宽度折行，高度随之调整）。</summary>
internal sealed class PageHeader : Control
{
    private readonly string _title;
    private readonly string _description;
    private readonly Font _titleFont = Theme.Font(17f, FontStyle.Bold);

    public PageHeader(string title, string description)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        _title = title;
        _description = description;
        Dock = DockStyle.Top;
        BackColor = Theme.Window;
        Font = Theme.Font(10.5f);
        Height = Theme.S(90);
    }

    /// <summary>
    /// The description starts below the title: an S(8) top margin, the title font's line height,
    /// then S(6) of spacing.
    /// </summary>
    private int DescriptionTop => Theme.S(8) + _titleFont.Height + Theme.S(6);

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (Width <= Theme.S(40)) return;
        // The height follows the wrapped description, measured at the current width minus S(20).
        // Widths of S(40) or less are skipped and keep the last height.
        int textHeight = TextRenderer.MeasureText(_description, Font, new Size(Width - Theme.S(20), 0), TextFormatFlags.WordBreak).Height;
        int height = DescriptionTop + textHeight + Theme.S(14);
        // Setting Height raises another size change. The recomputed height then equals the current
        // one, so the resizing stops there.
        if (height != Height) Height = height;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var seal = new SolidBrush(PaperTheme.Seal))
        using (var bar = Theme.RoundRect(new RectangleF(0, Theme.S(10f), Theme.S(5f), _titleFont.Height - Theme.S(4f)), Theme.S(2.5f)))
            g.FillPath(seal, bar);
        TextRenderer.DrawText(g, _title, _titleFont, new Point(Theme.S(14), Theme.S(8)), Theme.Text, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _description, Font,
            new Rectangle(Theme.S(16), DescriptionTop, Width - Theme.S(20), Height - DescriptionTop), Theme.TextMuted,
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}

/// <summary>侧栏顶上的标志：一枚红帅 + 程序名。</summary>
internal sealed class LogoHeader : Control
{
    public LogoHeader()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        Height = Theme.S(96);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        float r = Theme.S(24f);
        PieceRenderer.Draw(g, new PointF(Theme.S(14f) + r, Height / 2f), r, Piece.Make(Piece.Red, Piece.King), false, BoardStyle.Wood);
        using var nameFont = PaperTheme.KaiTi(Theme.S(26));
        using var seal = new SolidBrush(PaperTheme.Seal);
        using var format = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        // The name is drawn with GDI+ DrawString, vertically centred and unwrapped, to the right
        // of the piece.
        g.DrawString(AppInfo.Name, nameFont, seal, new RectangleF(Theme.S(24f) + r * 2, 0, Width, Height), format);
        using var rule = new Pen(Theme.Border);
        g.DrawLine(rule, Theme.S(8), Height - 1, Width - Theme.S(8), Height - 1);
    }
}

/// <summary>电脑棋力下拉框：每一档前画一个境界色圆点，境界名用境界色。</summary>
internal static class LevelCombo
{
    /// <summary>
    /// Switches the box to owner draw with fixed-height rows and paints each row itself. Items are
    /// matched to AppSettings.Levels by position. Rows past the end of Levels use the plain text
    /// colour for both dot and name.
    /// </summary>
    public static void Apply(ComboBox box)
    {
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.ItemHeight = Theme.S(26);
        box.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            if (e.Index < 0 || e.Index >= box.Items.Count) return;
            string text = box.Items[e.Index]?.ToString() ?? "";
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Color realm = e.Index < AppSettings.Levels.Length ? AppSettings.Levels[e.Index].RealmColor : Theme.Text;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float d = Theme.S(10f);
            using (var dot = new SolidBrush(realm))
                g.FillEllipse(dot, e.Bounds.X + Theme.S(6f), e.Bounds.Y + (e.Bounds.Height - d) / 2, d, d);
            // The realm name before " · " takes the realm colour; the motto and the rest use the
            // normal text colour (or the highlight colour on the selected row).
            int cut = text.IndexOf(" · ", StringComparison.Ordinal);
            // Only a separator after the first character splits the text. With none, or one at the
            // very start, the whole text is the coloured head. The tail keeps the " · " itself.
            string head = cut > 0 ? text.Substring(0, cut) : text, tail = cut > 0 ? text.Substring(cut) : "";
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            var bold = Theme.Font(e.Font.SizeInPoints, FontStyle.Bold);
            var rect = new Rectangle(e.Bounds.X + Theme.S(22), e.Bounds.Y, e.Bounds.Width - Theme.S(22), e.Bounds.Height);
            TextRenderer.DrawText(g, head, bold, rect, selected ? e.ForeColor : realm, flags);
            // The tail starts where the measured head ends, so the two parts read as one line.
            rect.X += TextRenderer.MeasureText(g, head, bold, Size.Empty, flags).Width;
            TextRenderer.DrawText(g, tail, e.Font, rect, selected ? e.ForeColor : Theme.Text, flags);
        };
    }
}
