/*
 * Draws the AI summary card in OnPaint, top to bottom: engine and depth, the evaluation with its
 * score, an advantage bar, the suggestion, the score curve and the review. The caller sets the
 * public properties and then invalidates. Each paint also records where the curve landed in
 * _curveRect. The mouse handlers hit-test against that stored rectangle and turn a click into a
 * point index along the curve.
 */
using System.Drawing.Drawing2D;

namespace Chess.UI;

/// <summary>
/// AI 面板：引擎名和深度、形势（大字）与分数、红黑优势条、推荐着法，
/// 下面是沿主变化的形势曲线（红方视角，带每步评级色点，当前着法一条竖线），最底下是评级小结。
/// 点曲线上的某一点发 CurveClicked（点的下标）。调用方改完属性后自己 Invalidate。
/// </summary>
internal sealed class AiSummaryPanel : Control
{
    /// <summary>曲线纵轴的满格分值（百分之一兵）；超出的按满格画，杀棋也一样。</summary>
    private const int CurveRange = 600;

    /// <summary>
    /// This is rewritten on every paint and read by the mouse handlers. It stays empty until the
    /// first paint, so before then nothing counts as a hover or click on the curve.
    /// </summary>
    private RectangleF _curveRect;

    public string EngineName { get; set; } = "";
    public string DepthText { get; set; } = "";
    public string EvalText { get; set; } = "";
    public string ScoreText { get; set; } = "";
    public Color EvalColor { get; set; } = Theme.TextMuted;
    public string Suggestion { get; set; } = "";
    public string Review { get; set; } = "";
    /// <summary>红方视角的分数；null 时优势条只画空槽。</summary>
    public int? RedScore { get; set; }
    /// <summary>主变化上每个结点（含开局）的红方视角分数，null 为还没算到。</summary>
    public int?[] Curve { get; set; } = Array.Empty<int?>();
    /// <summary>与 Curve 一一对应的评级颜色，null 为没有评级。</summary>
    public Color?[] CurveMarks { get; set; } = Array.Empty<Color?>();
    /// <summary>当前结点在 Curve 里的下标，-1 为不在其中。</summary>
    public int CurveCurrent { get; set; } = -1;

    public event Action<int>? CurveClicked;

    public AiSummaryPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Cursor = Curve.Length > 0 && _curveRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || Curve.Length == 0 || !_curveRect.Contains(e.Location)) return;
        // The x offset is scaled across the curve width and rounded to the nearest point. For
        // example, with five points on a 200-wide curve, a click 130 in gives 130 / 200 × 4 = 2.6,
        // which rounds to index 3. A single point always maps to 0.
        CurveClicked?.Invoke(Curve.Length == 1 ? 0
            : (int)Math.Round((e.X - _curveRect.X) / _curveRect.Width * (Curve.Length - 1)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        CardPanel.PaintCard(g, this);

        int pad = Theme.S(14), left = pad, width = Math.Max(0, Width - pad * 2);
        var line = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        var small = Theme.Font(9.5f);
        int y = Theme.S(10);
        TextRenderer.DrawText(g, EngineName, small, new Rectangle(left, y, width * 2 / 3, Theme.S(20)), Theme.TextMuted, line);
        TextRenderer.DrawText(g, DepthText, small, new Rectangle(left, y, width, Theme.S(20)), Theme.TextMuted, line | TextFormatFlags.Right);

        y += Theme.S(22);
        var big = Theme.Font(16f, FontStyle.Bold);
        int evalWidth = TextRenderer.MeasureText(g, EvalText, big, Size.Empty, line).Width;
        TextRenderer.DrawText(g, EvalText, big, new Rectangle(left, y, width, Theme.S(34)), EvalColor, line | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, ScoreText, Theme.Font(12f, FontStyle.Bold),
            new Rectangle(left + evalWidth + Theme.S(10), y, Math.Max(0, width - evalWidth - Theme.S(10)), Theme.S(34)),
            EvalColor, line | TextFormatFlags.VerticalCenter);

        y += Theme.S(38);
        DrawAdvantage(g, new RectangleF(left, y, width, Theme.S(8f)));
        y += Theme.S(16);

        var wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        var reviewFont = Theme.Font(9.5f);
        // The review is reserved at the bottom first and is capped at S(58) high, so it keeps its
        // place however little room is left.
        int reviewHeight = Review.Length == 0 ? 0
            : Math.Min(Theme.S(58), TextRenderer.MeasureText(g, Review, reviewFont, new Size(width, 0), wrap).Height);
        // This is the lower edge of the curve. It sits above the review plus an S(6) gap, or
        // directly above the padding when there is no review.
        int bottom = Height - pad - reviewHeight - (reviewHeight > 0 ? Theme.S(6) : 0);
        var body = Theme.Font(10.5f);
        // The suggestion gets its measured height but is cut so that at least S(70) remains for
        // the curve. When space is short it can shrink to zero.
        int suggestionHeight = Math.Max(0, Math.Min(bottom - y - Theme.S(70),
            TextRenderer.MeasureText(g, Suggestion, body, new Size(width, 0), wrap).Height));
        TextRenderer.DrawText(g, Suggestion, body, new Rectangle(left, y, width, suggestionHeight), Theme.Text, wrap | TextFormatFlags.EndEllipsis);
        y += suggestionHeight + Theme.S(8);

        _curveRect = new RectangleF(left, y, width, Math.Max(0, bottom - y));
        DrawCurve(g, _curveRect);
        if (reviewHeight > 0)
            TextRenderer.DrawText(g, Review, reviewFont, new Rectangle(left, Height - pad - reviewHeight, width, reviewHeight),
                Theme.TextMuted, wrap | TextFormatFlags.EndEllipsis);
    }

    /// <summary>红黑两色的优势条：分数越高红色越长，±6 兵左右接近满格。</summary>
    private void DrawAdvantage(Graphics g, RectangleF bar)
    {
        // The rounded track is always filled as the empty slot. With no score, nothing else is
        // drawn.
        using var track = Theme.RoundRect(bar, bar.Height / 2);
        using (var back = new SolidBrush(Color.FromArgb(232, 220, 198)))
            g.FillPath(back, track);
        if (RedScore is not int score) return;
        // Tanh maps any score to a red share between 0 and 1. A score of 0 gives 0.5, 400 gives
        // 0.5 + 0.5 × tanh(1) ≈ 0.88, and -400 gives about 0.12.
        float red = (float)(0.5 + 0.5 * Math.Tanh(score / 400.0));
        // Clipping to the rounded track lets plain rectangles fill it and still keep the rounded
        // ends. The previous clip is restored afterwards.
        var clip = g.Clip;
        g.SetClip(track);
        // Black covers the whole bar and red is painted over it from the left, so the two colours
        // meet at the red share.
        using (var black = new SolidBrush(Color.FromArgb(60, 52, 44)))
            g.FillRectangle(black, bar);
        using (var redBrush = new SolidBrush(PaperTheme.Seal))
            g.FillRectangle(redBrush, bar.X, bar.Y, bar.Width * red, bar.Height);
        g.Clip = clip;
    }

    private void DrawCurve(Graphics g, RectangleF area)
    {
        // If either side is below S(20), nothing is drawn, not even the background.
        if (area.Height < Theme.S(20f) || area.Width < Theme.S(20f)) return;
        using (var back = new SolidBrush(Theme.Subtle))
        using (var path = Theme.RoundRect(area, Theme.S(6f)))
            g.FillPath(back, path);
        float mid = area.Y + area.Height / 2;
        using (var axis = new Pen(Theme.Border) { DashStyle = DashStyle.Dash })
            g.DrawLine(axis, area.X, mid, area.Right, mid);
        TextRenderer.DrawText(g, "形势曲线（红方视角）", Theme.Font(8.5f), new Point((int)area.X + Theme.S(6), (int)area.Y + Theme.S(3)),
            Theme.TextMuted, TextFormatFlags.NoPadding);
        int n = Curve.Length;
        if (n == 0) return;
        var inner = RectangleF.Inflate(area, -Theme.S(6f), -Theme.S(6f));
        // Maps an index and a score to a point inside the inset area. Indices spread evenly left
        // to right, and a lone point sits at the left edge. A score of 0 lies on the middle axis
        // and ±CurveRange lies at the top or bottom. For example, 300 sits a quarter of the inner
        // height above the axis, and 900 is clamped to the top.
        PointF At(int i, int score) => new(
            n == 1 ? inner.X : inner.X + inner.Width * i / (n - 1),
            mid - inner.Height / 2 * Math.Clamp(score, -CurveRange, CurveRange) / CurveRange);

        if (CurveCurrent >= 0 && CurveCurrent < n)
        {
            float x = At(CurveCurrent, 0).X;
            using var now = new Pen(Theme.Accent, Theme.S(1.5f));
            g.DrawLine(now, x, area.Y + Theme.S(2f), x, area.Bottom - Theme.S(2f));
        }
        // Runs of known scores are drawn as separate polylines, so an unscored move leaves a gap.
        using (var pen = new Pen(Theme.Text, Theme.S(1.6f)) { LineJoin = LineJoin.Round })
        {
            var run = new List<PointF>();
            // The loop runs one step past the end so the last run is flushed at i == n. A run of
            // one point draws no line.
            for (int i = 0; i <= n; i++)
            {
                if (i < n && Curve[i] is int score) { run.Add(At(i, score)); continue; }
                if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                run.Clear();
            }
        }
        for (int i = 0; i < n; i++)
        {
            if (Curve[i] is not int score) continue;
            var p = At(i, score);
            // If CurveMarks is shorter than Curve, the remaining points are treated as unrated.
            Color? mark = i < CurveMarks.Length ? CurveMarks[i] : null;
            // A score with no scored neighbour makes no line, so it gets a small dot of the line's colour.
            bool alone = (i == 0 || Curve[i - 1] == null) && (i == n - 1 || Curve[i + 1] == null);
            // Dot size is chosen by priority: the current point gets S(9), a rated point S(6), an
            // isolated point S(4), and any other point no dot.
            float d = i == CurveCurrent ? Theme.S(9f) : mark != null ? Theme.S(6f) : alone ? Theme.S(4f) : 0;
            if (d == 0) continue;
            // A rating colour wins over the current-point accent. Only the current point also gets
            // a white ring.
            using var dot = new SolidBrush(mark ?? (i == CurveCurrent ? Theme.Accent : Theme.Text));
            g.FillEllipse(dot, p.X - d / 2, p.Y - d / 2, d, d);
            if (i != CurveCurrent) continue;
            using var ring = new Pen(Color.White, Theme.S(1.5f));
            g.DrawEllipse(ring, p.X - d / 2, p.Y - d / 2, d, d);
        }
    }
}
