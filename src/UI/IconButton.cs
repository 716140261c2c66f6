/*
 * Paints a rounded button with an optional icon glyph beside its caption. Mouse overrides update
 * the hover and pressed flags and call Invalidate, and the Glyph and Selected setters also trigger
 * a repaint. OnPaint asks Colors for top, bottom, border and text colours. These are chosen by
 * enabled state, Kind, selection and mouse state, with Keycap and Amber as shared palettes. It
 * then draws shadow, gradient fill, gloss, border, the Nav rail and finally the glyph and caption.
 * FitWidth sizes the control from its caption and returns the same instance, so it can be chained.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Chess.UI;

/// <summary>Icon + caption button painted as a rounded keycap; its colours follow the kind,
/// hover, press and selection state.</summary>
internal sealed class IconButton : Control
{
    private bool _hover;
    /// <summary>
    /// Set only by a left-button press, and cleared on release or when the pointer leaves.
    /// </summary>
    private bool _down;
    private bool _selected; // latches amber for the current mode (e.g. 即兴计算)
    private string _glyph;

    public IconButton(string glyph, string text, ButtonKind kind = ButtonKind.Flat)
    {
        // OnPaint draws the whole control into a double buffer. ResizeRedraw is needed because
        // every shape is computed from Width and Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // Not selectable, so clicking the button does not take focus.
        SetStyle(ControlStyles.Selectable, false);
        _glyph = glyph;
        Text = text;
        Kind = kind;
        Cursor = Cursors.Hand;
        Font = kind == ButtonKind.Nav ? Theme.Font(13f) : Theme.Font(11.5f, FontStyle.Bold);
        Height = Theme.S(40);
    }

    public ButtonKind Kind { get; }

    public string Glyph
    {
        get => _glyph;
        set { _glyph = value; Invalidate(); }
    }

    public bool Selected
    {
        get => _selected;
        // An unchanged value returns early and causes no repaint; Glyph has no such check.
        set { if (_selected == value) return; _selected = value; Invalidate(); }
    }

    /// <summary>
    /// When null, the glyph takes the same fore colour as the caption.
    /// </summary>
    public Color? GlyphColor { get; set; }

    /// <summary>Width that neatly fits the caption (with padding + icon).</summary>
    public IconButton FitWidth(int minWidth = 0)
    {
        // For a 60-pixel caption with a glyph, the width is 60 + Theme.S(32) + Theme.S(28), raised
        // to Theme.S(minWidth) if that is larger.
        int fitWidth = System.Windows.Forms.TextRenderer.MeasureText(Text, Font).Width + Theme.S(32);
        if (_glyph.Length > 0) fitWidth += Theme.S(28);
        Width = Math.Max(fitWidth, Theme.S(minWidth));
        return this;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed flag, so a press dragged off the button is not drawn as
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    private (Color top, Color bottom, Color border, Color fore) Colors()
    {
        // Disabled is checked before Kind, so hover, press and selection are ignored. A disabled
        // Nav gets no fill, only muted text.
        if (!Enabled)
            return Kind == ButtonKind.Nav
                ? (Color.Empty, Color.Empty, Color.Empty, Color.FromArgb(0xAA, 0xA0, 0x91))
                : (Color.FromArgb(0xF0,0xEB,0xE1), Color.FromArgb(0xE2,0xDA,0xCC), Color.FromArgb(0xCE,0xC4,0xB4), Color.FromArgb(0xAA,0xA0,0x91));

        switch (Kind)
        {
            case ButtonKind.Primary:
                // Primary and Success turn their gradient over when pressed, with the darker
                // colour on top. Hover only lightens the top colour.
                return _down ? (Color.FromArgb(170, 34, 26), Color.FromArgb(214, 66, 50), Color.FromArgb(120, 20, 14), Color.White)
                             : (_hover ? Color.FromArgb(242,108,84) : Color.FromArgb(232,92,70),
                                Color.FromArgb(186,40,30), Color.FromArgb(140,24,18), Color.White);
            case ButtonKind.Success:
                return _down ? (Color.FromArgb(18, 108, 56), Color.FromArgb(52, 160, 94), Color.FromArgb(10, 80, 40), Color.White)
                             : (_hover ? Color.FromArgb(84,196,124) : Color.FromArgb(70,182,110),
                                Color.FromArgb(24,124,66), Color.FromArgb(14,92,46), Color.White);
            // The when guards send only selected Toolbar and Soft buttons to Amber. Unselected
            // ones match no case and reach the default keycap.
            case ButtonKind.Toolbar when _selected:
            case ButtonKind.Soft when _selected:
                return Amber();
            case ButtonKind.Outline:
                return Keycap(PaperTheme.Seal);
            case ButtonKind.Nav:
                // Color.Empty parts have alpha 0, so a hovered Nav draws no border and an idle Nav
                // draws neither fill nor border, only text.
                return _selected ? (Color.FromArgb(255,246,226), Color.FromArgb(244,224,184), Color.FromArgb(214,170,100), PaperTheme.Seal)
                     : _hover ? (Color.FromArgb(255,251,240), Color.FromArgb(248,238,216), Color.Empty, PaperTheme.Ink)
                              : (Color.Empty, Color.Empty, Color.Empty, Theme.Text);
            default:
                return Keycap(PaperTheme.Ink);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The whole area is cleared to the parent's background, or Theme.Window without a parent,
        // so corners outside the rounded shape blend in.
        g.Clear(Parent?.BackColor ?? Theme.Window);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var (top, bottom, border, fore) = Colors();
        float shadow = Kind == ButtonKind.Nav || !Enabled ? 0 : Theme.S(2f);
        // Pressed non-Nav buttons move down by Theme.S(1f) and lose their shadow.
        float yShift = _down && Kind != ButtonKind.Nav ? Theme.S(1f) : 0;
        var rect = new RectangleF(0.5f, 0.5f + yShift, Width - 1.5f, Height - 1.5f - shadow);
        // The radius is 34% of the height, at least Theme.S(8f), and never more than half the
        // height. A 37.5-pixel rect gives 12.75, which is used when Theme.S(8f) is smaller.
        float radius = Math.Min(rect.Height / 2f, Math.Max(Theme.S(8f), rect.Height * 0.34f));

        // Soft drop shadow under the raised button.
        if (shadow > 0 && !_down)
        {
            using var sp = Theme.RoundRect(new RectangleF(rect.X + Theme.S(1f), rect.Y + shadow, rect.Width - Theme.S(2f), rect.Height), radius);
            using var sb = new SolidBrush(Color.FromArgb(55, 110, 70, 30));
            g.FillPath(sb, sp);
        }

        // Fill, gloss and border are skipped when the top colour has alpha 0, as with Nav states
        // that return Color.Empty.
        if (top.A > 0)
        {
            using var path = Theme.RoundRect(rect, radius);
            using (var fill = new LinearGradientBrush(new PointF(0, rect.Top), new PointF(0, rect.Bottom + 1), top, bottom))
                g.FillPath(fill, path);

            // Gloss over the upper half of filled buttons.
            var glossRect = new RectangleF(rect.X + Theme.S(2f), rect.Y + Theme.S(1.5f), rect.Width - Theme.S(4f), rect.Height * 0.48f);
            if (glossRect.Height > 2)
            {
                using var gp = Theme.RoundRect(glossRect, Math.Max(1f, radius - Theme.S(2f)));
                // White fades to fully transparent, and pressed buttons get a fainter gloss (alpha
                // 30 instead of 90).
                using var gb = new LinearGradientBrush(new PointF(0, glossRect.Top), new PointF(0, glossRect.Bottom + 1),
                    Color.FromArgb(_down ? 30 : 90, 255, 255, 255), Color.FromArgb(0, 255, 255, 255));
                g.FillPath(gb, gp);
            }

            if (border.A > 0)
            {
                using var pen = new Pen(border, Theme.S(1.2f));
                g.DrawPath(pen, path);
            }
        }

        // Active nav rail — seal-red notch on the left edge.
        if (Kind == ButtonKind.Nav && _selected)
        {
            using (var rail = new SolidBrush(PaperTheme.Seal))
            using (var rp = Theme.RoundRect(new RectangleF(Theme.S(3f), Height * 0.24f, Theme.S(4f), Height * 0.52f), Theme.S(2f)))
            {
                g.FillPath(rail, rp);
            }
        }

        var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        // The glyph font is 3 points larger than the caption font for Nav and 1.5 points larger
        // otherwise.
        var icofont = Theme.IconFont(Font.SizeInPoints + (Kind == ButtonKind.Nav ? 3f : 1.5f));
        // Measured with the same flags as the DrawText calls so measured and drawn extents agree;
        // an empty string counts as zero size.
        var gs = _glyph.Length > 0 ? System.Windows.Forms.TextRenderer.MeasureText(g, _glyph, icofont, Size.Empty, flags) : Size.Empty;
        var ts = Text.Length > 0 ? System.Windows.Forms.TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags) : Size.Empty;
        // The gap is added only when both glyph and caption exist, so an icon-only or text-only
        // button stays centred.
        int gap = gs.Width > 0 && ts.Width > 0 ? Theme.S(Kind == ButtonKind.Nav ? 18 : 8) : 0;
        // Non-Nav pairs are centred: with a rect width of 120 and a total of 80, x is rect.X + 20.
        int total = gs.Width + gap + ts.Width;
        // Nav chips: pin the icon+caption pair at a fixed left margin so every row reads as one straight handle.
        int x = (Kind == ButtonKind.Nav && ts.Width > 0) ? Theme.S(26) : (int)(rect.X + (rect.Width - total) / 2);
        int cy = (int)(rect.Y + rect.Height / 2);
        if (gs.Width > 0)
            System.Windows.Forms.TextRenderer.DrawText(g, _glyph, icofont, new Point(x, cy - gs.Height / 2 + Theme.S(1)), GlyphColor ?? fore, flags);
        if (ts.Width > 0)
            System.Windows.Forms.TextRenderer.DrawText(g, Text, Font, new Point(x + gs.Width + gap, cy - ts.Height / 2), fore, flags);
    }

    /// <summary>
    /// Pressed keycaps put the darker colour on top and the lighter one at the bottom. The fore
    /// colour passes through unchanged.
    /// </summary>
    private (Color top, Color bottom, Color border, Color fore) Keycap(Color fore)
    {
        if (!_down)
            return _hover
                ? (Color.FromArgb(255, 253, 246), Color.FromArgb(248, 234, 204), Color.FromArgb(206, 150, 70), fore)
                : (Color.FromArgb(255, 250, 238), Color.FromArgb(240, 222, 186), Color.FromArgb(200, 156, 88), fore);
        return (Color.FromArgb(234, 212, 170), Color.FromArgb(248, 236, 212), Color.FromArgb(176, 128, 60), fore);
    }

    /// <summary>
    /// Hover darkens only the bottom colour, and every amber state uses the same dark brown text.
    /// </summary>
    private (Color top, Color bottom, Color border, Color fore) Amber() => _down
        ? (Color.FromArgb(226, 168, 50), Color.FromArgb(250, 214, 120), Color.FromArgb(160, 108, 24), Color.FromArgb(90, 50, 10))
        : (Color.FromArgb(255, 230, 150), _hover ? Color.FromArgb(242, 192, 80) : Color.FromArgb(234, 180, 62),
           Color.FromArgb(176, 122, 30), Color.FromArgb(90, 50, 10));
}
