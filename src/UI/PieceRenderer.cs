/*
 * Paints pieces and banner stamps with GDI+. PieceRenderer draws one disc in layers (shadow,
 * gradient body, rim, inner ring, then the piece character), and both public entry points go
 * through Paint, which scales every layer's alpha by one factor so a fade covers the whole piece.
 * Fonts are cached by pixel size for the life of the process. StampImages renders a fixed list of
 * words into bitmaps the first time each is asked for and returns the cached bitmap after that;
 * any other text gets null.
 */
using System.Drawing.Drawing2D;
using Chess.Core;

namespace Chess.UI;

/// <summary>画一枚棋子：投影、渐变圆面、外沿、内圈和楷体字，颜色取自棋盘样式。</summary>
internal static class PieceRenderer
{
    /// <summary>
    /// The family is chosen once, when the type is first used: the first of these names that is
    /// installed.
    /// </summary>
    private static readonly string FaceFont = Theme.FirstInstalledFont("KaiTi", "楷体", "SimSun");
    /// <summary>
    /// Keyed by whole-pixel size. Entries are never removed or disposed, so each distinct size
    /// keeps one Font for the life of the process.
    /// </summary>
    private static readonly Dictionary<int, Font> Fonts = new();

    public static void Draw(Graphics g, PointF center, float radius, sbyte piece, bool lifted, BoardStyle style) =>
        Paint(g, center, radius, piece, lifted, style, 1f);

    /// <summary>半透明的棋子（被吃掉时淡出），alpha 为 0～1。</summary>
    public static void DrawFaded(Graphics g, PointF center, float radius, sbyte piece, float alpha, BoardStyle style) =>
        Paint(g, center, radius, piece, false, style, Math.Clamp(alpha, 0f, 1f));

    private static void Paint(Graphics g, PointF c, float r, sbyte piece, bool lifted, BoardStyle st, float alpha)
    {
        // Radii below one pixel draw nothing at all.
        if (r < 1) return;
        // Multiplies the colour's own alpha by the fade factor. For example, the resting shadow's
        // alpha of 110 at a fade of 0.5 becomes 55.
        Color A(Color color) => Color.FromArgb((int)(color.A * alpha), color);
        bool red = Piece.SideOf(piece) == Piece.Red;
        // A side-specific colour wins when the style sets it. An empty Color falls back to the
        // shared PieceCenter, and the next line does the same for the edge.
        Color center = (red ? st.RedPieceCenter : st.BlackPieceCenter) is { IsEmpty: false } own ? own : st.PieceCenter;
        Color edge = (red ? st.RedPieceEdge : st.BlackPieceEdge) is { IsEmpty: false } ownEdge ? ownEdge : st.PieceEdge;

        // A lifted piece rises a little and casts a longer, softer shadow.
        if (lifted) c = new PointF(c.X, c.Y - r * 0.08f);
        // Shadow offset is 0.22r when lifted and 0.10r at rest. The shadow moves down by the full
        // offset and right by half of it, so r = 20 at rest gives 1 px right and 2 px down.
        float drop = lifted ? r * 0.22f : r * 0.10f;
        using (var shadow = new SolidBrush(A(Color.FromArgb(lifted ? 80 : 110, st.PieceShadow))))
            g.FillEllipse(shadow, c.X - r + drop * 0.5f, c.Y - r + drop, r * 2, r * 2);

        var disc = new RectangleF(c.X - r, c.Y - r, r * 2, r * 2);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(disc);
            // The gradient centre sits up and to the left of the disc's centre, so the light
            // colour is offset toward the top-left and the edge colour surrounds it.
            using var body = new PathGradientBrush(path)
            {
                CenterPoint = new PointF(c.X - r * 0.25f, c.Y - r * 0.3f),
                CenterColor = A(center),
                SurroundColors = new[] { A(edge) },
            };
            g.FillPath(body, path);
        }
        // Both pens have a floor of one pixel, so small pieces keep a visible rim and ring.
        using (var rim = new Pen(A(st.PieceRim), Math.Max(1f, r * 0.07f)))
            g.DrawEllipse(rim, disc);
        float ring = r * 0.80f;
        using (var pen = new Pen(A(red ? st.RedRing : st.BlackRing), Math.Max(1f, r * 0.05f)))
            g.DrawEllipse(pen, c.X - ring, c.Y - ring, ring * 2, ring * 2);

        // Glyph size is 1.15r in pixels, truncated and at least 4. For example, r = 20 gives 23
        // px, and radii that truncate to the same size share one cached font.
        int px = Math.Max(4, (int)(r * 1.15f));
        if (!Fonts.TryGetValue(px, out var font))
            Fonts[px] = font = new Font(FaceFont, px, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(A(red ? st.RedInk : st.BlackInk));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The text box is the disc's square moved down by 0.06r, so the character sits slightly
        // below the geometric centre.
        g.DrawString(Piece.NotationName(piece), font, ink, new RectangleF(c.X - r, c.Y - r + r * 0.06f, r * 2, r * 2), format);
    }
}

/// <summary>横幅用的朱红印章图（吃、将军、绝杀……），按文字生成一次后缓存；没有印章的文字返回 null。</summary>
internal static class StampImages
{
    /// <summary>
    /// A stamp is made only for an exact match with one of these strings.
    /// </summary>
    private static readonly string[] Stamped = { "吃", "将军", "绝杀", "困毙", "超时", "判和" };
    private static readonly Dictionary<string, Bitmap> Cache = new();

    public static Bitmap? Get(string text)
    {
        if (Array.IndexOf(Stamped, text) < 0) return null;
        if (Cache.TryGetValue(text, out var stamp)) return stamp;
        const int cellPx = 150, pad = 36;
        // Width grows with the number of characters, at 150 px per character plus 36 px padding on
        // each side. For example, 将军 gives a 372 × 222 bitmap.
        stamp = new Bitmap(text.Length * cellPx + pad * 2, cellPx + pad * 2);
        using (var g = Graphics.FromImage(stamp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var ink = PaperTheme.Seal;
            // The 8 px inset leaves room for the 12 px border pen, half of which falls outside the
            // path.
            var outer = new RectangleF(8, 8, stamp.Width - 16, stamp.Height - 16);
            using var edge = Theme.RoundRect(outer, 26);
            using (var paper = new SolidBrush(Color.FromArgb(215, 255, 248, 236)))
            using (var pen = new Pen(ink, 12))
            {
                g.FillPath(paper, edge);
                g.DrawPath(pen, edge);
            }
            using (var path = Theme.RoundRect(RectangleF.Inflate(outer, -16, -16), 14))
            using (var pen = new Pen(ink, 4))
                g.DrawPath(pen, path);
            // The font is 82% of one cell. The whole string is centred in the outer box rather
            // than laid out cell by cell.
            using (var font = new Font(Theme.FirstInstalledFont("KaiTi", "楷体", "SimSun"), cellPx * 0.82f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(ink))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, brush, outer, format);
            // Worn spots knocked out of the ink, from a fixed seed so every stamp looks the same each run.
            g.SetClip(edge);
            // The seed comes from the text's length and first character code. The same word always
            // gets the same pattern, and two words with the same length and first character would
            // share one.
            var rng = new Random(text.Length * 31 + text[0]);
            using var worn = new SolidBrush(Color.FromArgb(150, 255, 248, 236));
            for (int i = 0; i < 90; i++)
            {
                float d = 2 + (float)rng.NextDouble() * 6;
                // Dots are scattered over the whole bitmap, but the clip set above keeps them
                // inside the outer rounded border.
                g.FillEllipse(worn, (float)rng.NextDouble() * stamp.Width, (float)rng.NextDouble() * stamp.Height, d, d);
            }
        }
        // Callers receive this shared cached instance, so disposing it would break every later
        // call for the same text.
        Cache[text] = stamp;
        return stamp;
    }
}
