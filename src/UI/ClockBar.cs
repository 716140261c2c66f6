/*
 * Paints two clock faces, red on the left and black on the right, with a centred note between
 * them. The data comes from two-entry arrays indexed by side, which the caller fills in place
 * before invalidating. DrawFace reads one side's entries to lay out the king marker, name, big
 * time, caption, info line, sub line and step-time bar. Active and Warning switch the face's fill,
 * border and text colours.
 */
using System.Drawing.Drawing2D;
using Chess.Core;

namespace Chess.UI;

/// <summary>
/// 棋盘上方的计时栏：左红右黑两块钟面，中间一行提示。每块钟面显示行棋方标记、称呼、
/// 大号时间（剩余 / 已用 / 读秒）、计时设置、本步用时和步时进度条。数组下标 0 红 1 黑。
/// </summary>
internal sealed class ClockBar : Control
{
    public string[] MainText { get; } = { "", "" };
    public string[] MainCaption { get; } = { "", "" };
    public string[] InfoText { get; } = { "", "" };
    public string[] SubText { get; } = { "", "" };
    public bool[] MainWarning { get; } = new bool[2];
    public bool[] Warning { get; } = new bool[2];
    /// <summary>本步已用掉的步时比例；负数表示不限步时，不画进度条。</summary>
    public float[] StepFraction { get; } = { -1, -1 };
    /// <summary>每方的称呼（昵称、“电脑”），空串时只写红方 / 黑方。</summary>
    public new string[] Tag { get; } = { "", "" };
    /// <summary>正在走时的一方；-1 表示钟停着。</summary>
    public int Active { get; set; } = -1;
    public string Note { get; set; } = "";
    /// <summary>提示行的颜色；Color.Empty 用灰字。</summary>
    public Color NoteAccent { get; set; } = Color.Empty;
    public Func<BoardStyle>? StyleProvider { get; set; }

    public ClockBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Window;
        Cursor = Cursors.Hand;
        Height = Theme.S(92);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The note column is S(150) wide with a gap on each side. The two faces split the rest
        // equally, and the black face is aligned to the right edge.
        int note = Theme.S(150), gap = Theme.S(8);
        int face = Math.Max(0, (Width - note - gap * 2) / 2);
        DrawFace(g, Piece.Red, new Rectangle(0, Theme.S(4), face, Height - Theme.S(10)));
        DrawFace(g, Piece.Black, new Rectangle(Width - face, Theme.S(4), face, Height - Theme.S(10)));
        TextRenderer.DrawText(g, Note, Theme.Font(10f, FontStyle.Bold), new Rectangle(face + gap, 0, note, Height),
            NoteAccent.IsEmpty ? Theme.TextMuted : NoteAccent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    private void DrawFace(Graphics g, int side, Rectangle box)
    {
        // A face narrower than S(40) is skipped entirely.
        if (box.Width < Theme.S(40)) return;
        bool active = side == Active;
        using (var path = Theme.RoundRect(new RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1.5f, box.Height - 1.5f), Theme.S(10f)))
        {
            using (var fill = new SolidBrush(active ? Theme.AccentLight : Theme.Card))
                g.FillPath(fill, path);
            // A warning outranks the active state. The border is red and thick on a warning,
            // accent and thick when active, and otherwise a plain 1-wide line.
            using var pen = new Pen(Warning[side] ? Theme.Red : active ? Theme.Accent : Theme.Border,
                Warning[side] || active ? Theme.S(2f) : 1f);
            g.DrawPath(pen, path);
        }
        float r = Theme.S(15f);
        PieceRenderer.Draw(g, new PointF(box.X + Theme.S(14f) + r, box.Y + box.Height / 2f), r,
            Piece.Make(side, Piece.King), false, StyleProvider?.Invoke() ?? BoardStyle.Wood);

        // The name row leaves room for the big time on the right; the setting and this-move rows
        // below it run the full width.
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        var bigFont = Theme.Font(19f, FontStyle.Bold);
        int timeWidth = TextRenderer.MeasureText(g, MainText[side], bigFont, Size.Empty, flags).Width;
        int captionWidth = TextRenderer.MeasureText(g, MainCaption[side], Theme.Font(9f), Size.Empty, flags).Width;
        int left = box.X + Theme.S(22) + (int)(r * 2), right = box.Right - Theme.S(14);
        // The name gets whatever width remains after the right-aligned time, its caption and an
        // S(16) margin. It drops to zero rather than going negative.
        int nameWidth = Math.Max(0, right - timeWidth - captionWidth - Theme.S(16) - left);
        string who = Piece.SideName(side) + (Tag[side].Length > 0 ? " · " + Tag[side] : "");
        TextRenderer.DrawText(g, who, Theme.Font(11f, FontStyle.Bold), new Rectangle(left, box.Y + Theme.S(10), nameWidth, Theme.S(22)),
            side == Piece.Red ? PaperTheme.Seal : Theme.Text, flags);
        TextRenderer.DrawText(g, MainText[side], bigFont, new Rectangle(right - timeWidth, box.Y + Theme.S(4), timeWidth, Theme.S(32)),
            MainWarning[side] ? Theme.Red : Theme.Text, flags | TextFormatFlags.VerticalCenter);
        // The caption sits just left of the time, S(6) away from it.
        TextRenderer.DrawText(g, MainCaption[side], Theme.Font(9f),
            new Rectangle(right - timeWidth - captionWidth - Theme.S(6), box.Y + Theme.S(14), captionWidth, Theme.S(18)), Theme.TextMuted, flags);
        TextRenderer.DrawText(g, InfoText[side], Theme.Font(9f), new Rectangle(left, box.Y + Theme.S(36), right - left, Theme.S(18)), Theme.TextMuted, flags);
        TextRenderer.DrawText(g, SubText[side], Theme.Font(9f), new Rectangle(left, box.Y + Theme.S(54), right - left, Theme.S(18)),
            Warning[side] ? Theme.Red : Theme.TextMuted, flags);

        // A negative fraction means there is no step limit, so neither the track nor the bar is
        // drawn.
        if (StepFraction[side] < 0) return;
        var track = new RectangleF(left, box.Bottom - Theme.S(9f), right - left, Theme.S(4f));
        using (var back = new SolidBrush(Color.FromArgb(232, 220, 198)))
        using (var path = Theme.RoundRect(track, track.Height / 2))
            g.FillPath(back, path);
        // The fraction is clamped to [0, 1], so an overrun fills the track exactly. At zero, only
        // the empty track shows.
        float done = track.Width * Math.Clamp(StepFraction[side], 0f, 1f);
        if (done <= 0) return;
        using (var bar = new SolidBrush(Warning[side] ? Theme.Red : Theme.Accent))
        using (var path = Theme.RoundRect(new RectangleF(track.X, track.Y, done, track.Height), track.Height / 2))
            g.FillPath(bar, path);
    }
}
