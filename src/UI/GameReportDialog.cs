/*
 * Shows the engine's review of a finished game on one painted card, with a bottom bar holding
 * "close" and "view biggest mistake" buttons. The owner pushes per-side ReportCard values in
 * through SetCards as analysis finishes; until a side's card arrives, its fields render as "…"
 * placeholders. The nested CardView reads the selected Side, the card dictionary and the progress
 * text from the dialog, and repaints whenever SetCards or SelectSide changes them. Tab rectangles
 * and the detail button's rectangle are recomputed on every paint, and mouse hit-testing uses the
 * rectangles from the most recent paint. Clicks are passed back out through the JumpRequested and
 * DetailRequested events, and the dialog does not act on them itself.
 */
using System.Drawing.Drawing2D;

namespace Chess.UI;

/// <summary>一方的点评摘要（引擎逐步分析算完后填充，分析中或没有时为 null）。</summary>
internal sealed record ReportCard(Engine.GameReport Report, string Heading,
    string Worst, string WorstNote, string Longest, string LongestNote, string Comment,
    Core.MoveNode? WorstNode, int WorstBest);

/// <summary>
/// 点评说明：米白纸面 + 朱红勾印 + 楷体章法——把引擎整盘棋的评定讲清楚。
/// 两方以上的局顶部出对方标签切换；最大失误可跳进局面里看。
/// </summary>
internal sealed class GameReportDialog : Form {
    private static readonly Color Paper = PaperTheme.Back, Edge = PaperTheme.Edge, Rule = PaperTheme.Rule,
        Ink = PaperTheme.Ink, Faded = PaperTheme.Faded, Seal = PaperTheme.Seal;

    /// <summary>
    /// Sides in the order their tabs are drawn; the constructor reads index 0, so the list must not
    /// be empty.
    /// </summary>
    private readonly int[] _sides;
    /// <summary>
    /// Cards keyed by side; a side is missing until SetCards supplies it, which is how "still
    /// analysing" is detected.
    /// </summary>
    private readonly Dictionary<int, ReportCard> _cards = new();
    /// <summary>
    /// An empty string hides the progress line at the bottom of the card.
    /// </summary>
    private string _progress = "";
    private readonly CardView _view;
    private readonly PaperButton _worstButton = new("看最大失误");

    /// <summary>当前显示的一方。</summary>
    public int Side { get; private set; }
    /// <summary>点「看最大失误」：跳到那一手并看一眼。</summary>
    public event Action<Core.MoveNode, int>? JumpRequested;
    /// <summary>点「查看详情」。</summary>
    public event Action<int>? DetailRequested;

    public GameReportDialog(IReadOnlyList<int> sides) {
        _sides = sides.ToArray();
        // The first listed side is shown initially.
        Side = _sides[0];
        SimpleDialog.Dress(this, "棋局点评");
        Font = Theme.Font(10);
        ClientSize = new(Theme.S(560), Theme.S(484));

        // The Fill view is added before the Bottom bar so that WinForms docks the bar first and
        // the view takes the remaining space.
        _view = new CardView(this) { Dock = DockStyle.Fill };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = Theme.S(64), Padding = Theme.S(14, 12, 14, 12), BackColor = PaperTheme.Bar };
        // With RightToLeft flow, the first control added sits at the far right, so "close" ends up
        // rightmost and the worst-move button sits to its left, separated by its 10-unit right
        // margin.
        var close = new PaperButton("关闭"); close.Click += (_, _) => Close();
        _worstButton.Margin = Theme.S(0, 0, 10, 0); close.Margin = Padding.Empty;
        _worstButton.Click += (_, _) => {
            // This only fires when the current side's card exists and has a WorstNode. It passes
            // that node together with the card's WorstBest value.
            if (Card is { WorstNode: { } node } card) JumpRequested?.Invoke(node, card.WorstBest);
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(_worstButton);
        Controls.Add(_view);
        Controls.Add(buttons);
        // Pressing Escape triggers the close button.
        CancelButton = close;
        UpdateButtons();
    }

    /// <summary>
    /// Returns null while no card has arrived for the selected side.
    /// </summary>
    private ReportCard? Card => _cards.GetValueOrDefault(Side);

    /// <summary>更新卡片（引擎可能后台补算，卡片会逐步更新）。</summary>
    public void SetCards(IReadOnlyDictionary<int, ReportCard> cards, string progress) {
        // Merges rather than replaces: sides absent from this call keep their earlier card, and a
        // repeated side is overwritten.
        foreach (var (side, card) in cards) _cards[side] = card;
        _progress = progress;
        UpdateButtons();
        _view.Invalidate();
    }

    private void SelectSide(int side) {
        // Re-selecting the current tab skips the button refresh and the repaint.
        if (side == Side) return;
        Side = side;
        UpdateButtons();
        _view.Invalidate();
    }

    /// <summary>
    /// The jump button stays disabled until the selected side's card exists and names a worst move.
    /// </summary>
    private void UpdateButtons() => _worstButton.Enabled = Card?.WorstNode != null;

    private sealed class CardView : Control {
        private readonly GameReportDialog _owner;
        /// <summary>
        /// Empty until the first paint, so clicks before then never match it.
        /// </summary>
        private RectangleF _detail;
        private readonly Font _titleFont = PaperTheme.KaiTi(Theme.S(30f));
        /// <summary>
        /// Rebuilt on each paint and left empty when there is only one side, so a single-side card
        /// has nothing to click besides the detail button.
        /// </summary>
        private readonly List<(RectangleF Rect, int Side)> _tabs = [];

        public CardView(GameReportDialog owner) {
            _owner = owner;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Paper;
        }

        protected override void Dispose(bool disposing) {
            // The view created this font, so it disposes it here; the fonts obtained from
            // Theme.Font are not disposed in this class.
            if (disposing) _titleFont.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // Tabs count as hoverable only when more than one exists. The detail button is always
            // hoverable.
            bool hot = _detail.Contains(e.Location) || (_tabs.Count > 1 && _tabs.Any(t => t.Rect.Contains(e.Location)));
            Cursor = hot ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            // The detail button is checked first, and the method returns after handling it, so a
            // click there never reaches tab selection.
            if (_detail.Contains(e.Location)) {
                _owner.DetailRequested?.Invoke(_owner.Side);
                return;
            }

            foreach (var (rect, side) in _tabs) if (rect.Contains(e.Location)) _owner.SelectSide(side);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var card = _owner.Card;
            var cardRect = new RectangleF(Theme.S(14), Theme.S(14), Width - Theme.S(28), Height - Theme.S(28));
            using (var path = Theme.RoundRect(cardRect, Theme.S(10f))) {
                using var fill = new SolidBrush(PaperTheme.Card);
                g.FillPath(fill, path);
                using var border = new Pen(Edge, Theme.S(2));
                g.DrawPath(border, path);
            }

            float left = cardRect.X + Theme.S(22), right = cardRect.Right - Theme.S(22);
            // The right-hand metric column starts just past the card's horizontal midpoint.
            float mid = cardRect.X + cardRect.Width / 2f + Theme.S(6);
            _tabs.Clear();
            float y = cardRect.Y + Theme.S(16), x = left;
            // Each tab takes its width plus an 8-unit gap. After two tabs, for example, x sits at
            // left + 2×(64+8) + 6 = left + 150, which is where the heading starts.
            if (_owner._sides.Length > 1) {
                foreach (var s in _owner._sides) {
                    var r = new RectangleF(x, y, Theme.S(64), Theme.S(28));
                    bool on = s == _owner.Side;
                    using (var path = Theme.RoundRect(r, Theme.S(14f))) {
                        // A selected Red tab is filled with the seal colour, any other selected
                        // tab with a fixed dark fill, and unselected tabs with a fixed light fill.
                        using var fill = new SolidBrush(on ? s == Core.Piece.Red ? Seal : Color.FromArgb(0x32, 0x28, 0x1e) : Color.FromArgb(0xf4, 0xea, 0xd4));
                        g.FillPath(fill, path);
                    }

                    TextRenderer.DrawText(g, Core.Piece.SideName(s), Theme.Font(10, FontStyle.Bold), Rectangle.Round(r),
                        on ? Color.White : Faded, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    _tabs.Add((r, s));
                    x += r.Width + Theme.S(8);
                }

                x += Theme.S(6);
            }

            // The heading fills the rest of the tab row and is cut with an ellipsis when it is too
            // long.
            if (card != null)
                TextRenderer.DrawText(g, card.Heading, Theme.Font(10), new Rectangle((int)x, (int)y, (int)(right - x), Theme.S(28)),
                    Faded, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            y += Theme.S(44);
            var report = card?.Report;
            // Shows "…" for any metric while the side's report is still missing.
            string Value(Func<Engine.GameReport, string> f) => report is null ? "…" : f(report);

            // 标题行
            var labelFont = Theme.Font(12.5f);
            // The label is measured so that the title can start immediately after it.
            int labelWidth = TextRenderer.MeasureText(g, "棋局点评：", labelFont, System.Drawing.Size.Empty, TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, "棋局点评：", labelFont, new Rectangle((int)left, (int)y, labelWidth + Theme.S(4), Theme.S(50)), Ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            string title = report?.Title ?? "评定中…";
            var titleRect = new RectangleF(left + labelWidth, y, Theme.S(200), Theme.S(50));
            // While the report is missing, the placeholder text is drawn in a faded colour and a
            // regular font. Once the report exists, the title uses the large KaiTi font in the
            // seal colour.
            using (var brush = new SolidBrush(report is null ? Faded : Seal))
                using (var sf = new StringFormat { LineAlignment = StringAlignment.Center })
                    g.DrawString(title, report is null ? Theme.Font(14) : _titleFont, brush, titleRect, sf);
            // The title is measured with the same font it was drawn in, so the accuracy text lands
            // just after the title's actual width.
            float titleWidth = g.MeasureString(title, report is null ? Theme.Font(14) : _titleFont).Width;
            if (report != null)
                TextRenderer.DrawText(g, $"准确率 {report.Accuracy}%", Theme.Font(10),
                    new Rectangle((int)(titleRect.X + titleWidth + Theme.S(4)), (int)y + Theme.S(6), Theme.S(110), Theme.S(44)), Faded,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // 「查看详情」椭圆按钮
            _detail = new RectangleF(right - Theme.S(108), y + Theme.S(8), Theme.S(108), Theme.S(34));
            // The detail button is placed at the right end of the title row. Its rectangle is
            // stored for hit-testing in the mouse handlers.
            using (var path = Theme.RoundRect(_detail, Theme.S(17f)))
                { using var fill = new SolidBrush(PaperTheme.Pill); g.FillPath(fill, path); }
            TextRenderer.DrawText(g, "查看详情", Theme.Font(11, FontStyle.Bold), Rectangle.Round(_detail), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            y += Theme.S(62);

            RuleLine(g, left, right, y);
            // The mistakes note switches text on a zero count. The worst-move column uses the
            // card's preformatted strings.
            Metric(g, left, y, "失误次数", Value(r => $"{r.Mistakes} 次"), report == null ? "" :
                report.Mistakes == 0 ? "没有明显失误" : "差着（少 2 兵以上、漏杀、送杀）");
            Metric(g, mid, y, "最大失误", card?.Worst ?? "…", card?.WorstNote ?? "");
            y += Theme.S(70);
            RuleLine(g, left, right, y);
            // A chances count of zero picks the "no lead" note. Otherwise, the note reports either
            // that all chances were taken or how many were missed.
            Metric(g, left, y, "赢棋机会", Value(r => $"{r.Chances} 次"), report == null ? "" :
                report.Chances == 0 ? "没有领先 3 兵以上的局面" : (report.MissedChances == 0 ? "都把握住了" : $"错失 {report.MissedChances} 次"));
            Metric(g, mid, y, "耗时最长", card?.Longest ?? "…", card?.LongestNote ?? "");
            y += Theme.S(70);
            RuleLine(g, left, right, y);
            y += Theme.S(14);
            x = left;
            // The loop index serves three purposes: it indexes Names, it indexes GradeCounts, and
            // it is cast to MoveGrade for the colour. All three must share one order, and
            // GradeCounts must have at least as many entries as Names.
            for (int i = 0; i < Engine.MoveGrades.Names.Length; i++) {
                var sq = new RectangleF(x, y, Theme.S(24), Theme.S(24));
                using (var path = Theme.RoundRect(sq, Theme.S(5f)))
                    { using var fill = new SolidBrush(PlayPage.GradeColor((Engine.MoveGrade)i)); g.FillPath(fill, path); }
                TextRenderer.DrawText(g, Engine.MoveGrades.Names[i], Theme.Font(9.5f, FontStyle.Bold), Rectangle.Round(sq), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                string cnt = report is null ? "…" : report.GradeCounts[i].ToString();
                TextRenderer.DrawText(g, cnt, Theme.Font(11.5f, FontStyle.Bold), new Rectangle((int)(sq.Right + Theme.S(6)), (int)y, Theme.S(50), Theme.S(24)), Ink,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Legend cells are spaced 86 units apart: a 24-unit swatch, a 6-unit gap, then the
                // count.
                x += Theme.S(86);
            }

            y += Theme.S(40);
            string comment = card?.Comment ?? "正在用最强 AI 逐步复算这盘棋，算完给出点评。";
            // The comment wraps within a 54-unit-high box. Until a card arrives, a faded waiting
            // message is shown instead.
            TextRenderer.DrawText(g, comment, Theme.Font(10.5f), new Rectangle((int)left, (int)y, (int)(right - left), Theme.S(54)),
                card is null ? Faded : Ink, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // The progress line is pinned 30 units above the card's bottom edge rather than
            // following y.
            if (_owner._progress.Length > 0)
                TextRenderer.DrawText(g, _owner._progress, Theme.Font(9.5f), new Rectangle((int)left, (int)(cardRect.Bottom - Theme.S(30)), (int)(right - left), Theme.S(22)), Faded,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        private static void RuleLine(Graphics g, float left, float right, float y) {
            using var pen = new Pen(Rule, Theme.S(1.5f));
            g.DrawLine(pen, left, y, right, y);
        }

        /// <summary>
        /// Each metric occupies a 70-unit row slot. The label sits at y+12, the bold value follows
        /// the measured label width and is cut off at 150 units, and the note sits at y+42.
        /// </summary>
        private static void Metric(Graphics g, float x, float y, string name, string value, string note) {
            var nameFont = Theme.Font(11.5f);
            int w = TextRenderer.MeasureText(g, name + "：", nameFont, System.Drawing.Size.Empty, TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, name + "：", nameFont, new Rectangle((int)x, (int)y + Theme.S(12), w + Theme.S(2), Theme.S(28)), Ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, value, Theme.Font(12.5f, FontStyle.Bold), new Rectangle((int)x + w, (int)y + Theme.S(12), Theme.S(150), Theme.S(28)), Seal,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            if (note.Length > 0) TextRenderer.DrawText(g, note, Theme.Font(9.5f),
                new Rectangle((int)x, (int)y + Theme.S(42), Theme.S(250), Theme.S(22)), Faded,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    // —— 测试接入 ——
    internal ReportCard? CardForTest(int side) => _cards.GetValueOrDefault(side);
    /// <summary>
    /// These hooks expose state and actions that are otherwise private or mouse-driven.
    /// </summary>
    internal string ProgressForTest => _progress;
    internal void SelectSideForTest(int side) => SelectSide(side);
    /// <summary>
    /// This raises the event directly, without hit-testing the painted button.
    /// </summary>
    internal void ClickDetailForTest() => DetailRequested?.Invoke(Side);
    /// <summary>
    /// This goes through the real button's click handler, so the same WorstNode check applies.
    /// </summary>
    internal void ClickWorstForTest() => _worstButton.PerformClick();
}
