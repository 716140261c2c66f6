/*
 * Replays a game from a start FEN and searches every position once on a background thread. It then
 * classifies each move by comparing the engine's score before the move with the negated score
 * after it, and shows the flagged moves in a filterable list with per-side tallies. The
 * constructor only builds controls; Shown starts RunAsync, which fills two ply-indexed arrays of
 * scores and PVs. When the search finishes, Fill replays the line on the UI thread and turns those
 * arrays into Row records. _rows is the single store that the filter, the statistics and the test
 * accessors read, and closing the form cancels the shared token so the search loop stops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

/// <summary>
/// 漏招分析：从开局起把整盘棋的每个局面各搜一次，比较实走与 AI 推荐的分差。
///
/// <list type="bullet">
/// <item>损失 = (走子前的分) − (走子后的分)，也就是这手比 AI 推荐少落的分：
///   超过 80 分为疑问手，超过 200 分为失误，超过 400 分为败着。</item>
/// <item>错失良机 = 对方上一步给了机会，本可多得 1.5 兵以上却没抓住。</item>
/// <item>漏杀 = 走前有杀、走后没了；送杀 = 走后对方有杀。</item>
/// </list>
/// </summary>
internal sealed class BlunderDialog : Form
{
    /// <summary>每个局面的搜索用时（毫秒）。</summary>
    private const int MsPerPosition = 400;

    /// <summary>
    /// Indexes into Kinds and into the second dimension of the count tables, so their order must
    /// match the Kinds array; Classify returns -1 for no verdict.
    /// </summary>
    private const int MissedMate = 0, WalkedIntoMate = 1, Blunder = 2, Mistake = 3, MissedChance = 4, Dubious = 5;

    /// <summary>
    /// Holds the running analysis once the form is shown; before that it is already complete, so
    /// awaiting it returns at once.
    /// </summary>
    internal Task Analysis { get; private set; } = Task.CompletedTask;

    /// <summary>双击一行时把 (走子前局面上的那一步, AI 推荐)，交给窗体跳转并提示。</summary>
    public event Action<MoveNode, int>? JumpRequested;

    private readonly string _startFen;
    private readonly List<MoveNode> _line;
    private readonly int _threads;

    private readonly ListView _list = new();
    private readonly Label _summary = new();
    private readonly TableLayoutPanel _stats = new();
    /// <summary>
    /// One row per side and one column per kind, plus a final average-loss column; cell [side, c]
    /// sits at table column c+1, row side+1.
    /// </summary>
    private readonly Label[,] _statCells = new Label[2, Kinds.Length + 1];
    private readonly Label _detail = new();
    private readonly ComboBox _filter = new();
    private readonly ProgressBar _progress = new();
    /// <summary>
    /// Shared by the background search and the form; FormClosed cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>ListView 里每一行对应的那一步分析；筛选和统计只看这里，不碰控件。</summary>
    private readonly List<Row> _rows = new();

    public BlunderDialog(string startFen, List<MoveNode> line, int threads, int? playerSide = null)
    {
        _startFen = startFen;
        _line = line;
        // Keeps at least one search thread even when zero or a negative count is passed.
        _threads = Math.Max(1, threads);

        Text = "漏招分析";
        Icon = AppIcon.Create();

        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        Font = Theme.Font(10f);
        BackColor = Color.White;
        ClientSize = new Size(Theme.S(1000), Theme.S(640));
        MinimumSize = new Size(Theme.S(700), Theme.S(460));
        ShowInTaskbar = false;
        Load += (_, _) => PaperTheme.CenterOnOwner(this);

        var top = new Panel { Dock = DockStyle.Top, Height = Theme.S(150), Padding = Theme.S(16, 10, 16, 8), BackColor = Color.White };
        _summary.Dock = DockStyle.Top;
        _summary.Height = Theme.S(44);
        _summary.ForeColor = Theme.Text;
        _summary.Font = Theme.Font(10.5f);
        _summary.Text = $"正在逐步复算这盘棋（共 {line.Count} 步，每个局面约 {MsPerPosition / 1000.0:0.#} 秒）……";
        BuildStats();
        _progress.Dock = DockStyle.Bottom;
        _progress.Height = Theme.S(8);
        // One step per searched position, which is the start plus one after each move, so a
        // 40-move line has 41 steps.
        _progress.Maximum = line.Count + 1;
        // Docking is laid out from the last-added control back, so _summary and _progress claim
        // their edges before _stats fills what remains; the same ordering keeps _detail below
        // _list.
        top.Controls.Add(_stats);
        top.Controls.Add(_summary);
        top.Controls.Add(_progress);

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.BorderStyle = BorderStyle.None;
        _list.Font = Theme.Font(10f);
        (string Title, int Width)[] columns = [("步", 46), ("方", 36), ("着法", 96), ("判定", 76), ("损失", 62), ("走后形势", 116), ("AI 推荐", 96), ("推荐变化", 270), ("推荐后形势", 116)];
        foreach (var (titleColumn, width) in columns)
            _list.Columns.Add(titleColumn, Theme.S(width));
        // Double-click and selection read the Row stored in each item's Tag, so they behave the
        // same whichever filter is showing.
        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is Row row)
                JumpRequested?.Invoke(row.Node, row.Best);
        };
        _list.SelectedIndexChanged += (_, _) => _detail.Text = _list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is Row row ? row.Detail : "选中一行看详细说明；双击跳到那一步之前，棋盘上用箭头标出 AI 推荐。";

        _detail.Dock = DockStyle.Bottom;
        _detail.Height = Theme.S(66);
        _detail.Padding = Theme.S(4, 6, 4, 4);
        _detail.ForeColor = Theme.Text;
        _detail.BackColor = Theme.Subtle;
        _detail.Text = "选中一行看详细说明；双击跳到那一步之前，棋盘上用箭头标出 AI 推荐。";

        var body = new Panel { Dock = DockStyle.Fill, Padding = Theme.S(16, 0, 16, 8), BackColor = Color.White };
        body.Controls.Add(_list);
        body.Controls.Add(_detail);

        // A right-to-left flow puts the first-added Close button at the far right, then the
        // filter, then its label.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = Theme.S(64), Padding = Theme.S(14, 12, 14, 12), BackColor = PaperTheme.Bar };
        var close = new PaperButton("关闭") { Margin = Padding.Empty };
        close.Click += (_, _) => Close();
        _filter.DropDownStyle = ComboBoxStyle.DropDownList;
        _filter.Width = Theme.S(170);
        _filter.Margin = Theme.S(0, 8, 12, 0);
        _filter.Items.AddRange(["全部", "只看红方", "只看黑方", "只看漏杀 / 送杀", "只看错失良机"]);
        // Starts on the player's own side when one is given: side 0 selects the red-only entry,
        // side 1 the black-only entry, and anything else shows all moves.
        _filter.SelectedIndex = playerSide switch { 0 => 1, 1 => 2, _ => 0 };
        _filter.SelectedIndexChanged += (_, _) => ApplyFilter();
        bottom.Controls.Add(close);
        bottom.Controls.Add(_filter);
        bottom.Controls.Add(new Label { Text = "显示：", AutoSize = true, ForeColor = PaperTheme.Ink, Margin = Theme.S(0, 12, 0, 0) });

        // body is added first so that top and bottom dock to their edges before it fills the
        // middle.
        Controls.Add(body);
        Controls.Add(top);
        Controls.Add(bottom);

        // Analysis starts only once the form is visible, so the progress posts made through
        // BeginInvoke have a window handle to target.
        Shown += (_, _) => Analysis = RunAsync();
        FormClosed += (_, _) => _cts.Cancel();
    }

    // -- 测试用视图：不碰控件，直接读分析结果。 --

    /// <summary>分析出的全部判定，顺序与窗口一致。</summary>
    internal IEnumerable<string> VerdictsForTest => _rows.Select(r => r.Item.SubItems[3].Text);

    /// <summary>每一行的说明文字。</summary>
    internal IEnumerable<string> DetailsForTest => _rows.Select(r => r.Detail);

    /// <summary>
    /// Counts one side's rows whose verdict name equals kind; moves without a verdict have no row
    /// and are never counted.
    /// </summary>
    internal int CountForTest(int side, string kind) => _rows.Count(r => r.Side == side && Kinds[r.Kind] == kind);

    /// <summary>
    /// Reads the recommended-line column of the index-th analysed row, regardless of the current
    /// filter.
    /// </summary>
    internal string RecommendationForTest(int index) => _rows[index].Item.SubItems[7].Text;

    private void BuildStats()
    {
        _stats.Dock = DockStyle.Fill;
        // A label column, one column per kind and an average column; the label column takes 10%
        // and the other seven share 90%, about 12.9% each.
        _stats.ColumnCount = Kinds.Length + 2;
        // A header row, then one row for red (side 0) and one for black (side 1).
        _stats.RowCount = 3;
        _stats.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
        _stats.BackColor = Color.White;
        for (int i = 0; i < _stats.ColumnCount; i++)
            _stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, i == 0 ? 10f : 90f / (_stats.ColumnCount - 1)));
        for (int i = 0; i < 3; i++)
            _stats.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));
        _stats.Controls.Add(Cell("", Theme.TextMuted, back: Theme.Subtle), 0, 0);
        for (int i = 0; i < Kinds.Length; i++)
            _stats.Controls.Add(Cell(Kinds[i], KindColor(i), back: Theme.Subtle), i + 1, 0);
        _stats.Controls.Add(Cell("平均损失", Theme.TextMuted, back: Theme.Subtle), Kinds.Length + 1, 0);

        for (int side = 0; side < 2; side++)
        {
            _stats.Controls.Add(Cell(side == 0 ? "红方" : "黑方", side == 0 ? Bad : Theme.Text, true, back: Theme.Subtle), 0, side + 1);
            for (int c = 0; c <= Kinds.Length; c++)
            {
                // Placeholders until Fill writes the counts.
                _statCells[side, c] = Cell("…", Theme.TextMuted, true);
                _stats.Controls.Add(_statCells[side, c], c + 1, side + 1);
            }
        }
    }

    /// <summary>
    /// Mates and blunders share the Bad colour, mistakes use Warn and missed chances use Chance;
    /// dubious moves fall through to plain text colour.
    /// </summary>
    private static Color KindColor(int kind) => kind switch
    {
        MissedMate or WalkedIntoMate or Blunder => Bad,
        Mistake => Warn,
        MissedChance => Chance,
        _ => Theme.Text
    };

    /// <summary>在后台从开局起逐个局面搜索，记下每个局面的分数和主变，完成后填表。</summary>
    private async Task RunAsync()
    {
        var token = _cts.Token;
        // Slot i holds the score and PV of the position after i moves, from the side to move's
        // view, which is why Fill negates neighbouring slots to switch sides.
        var scores = new int[_line.Count + 1];
        var pvs = new int[_line.Count + 1][];
        try
        {
            await Task.Run(() =>
            {
                // A single engine is reused for every position, in turn, on the worker thread.
                var probe = new SearchEngine(64) { Threads = _threads };
                var position = new Position(_startFen);
                for (int i = 0; i <= _line.Count && !token.IsCancellationRequested; i++)
                {
                    var result = probe.Search(position, 64, MsPerPosition, token);
                    scores[i] = result.Score;
                    // Falls back to the bare best move when no PV came back, and to an empty array
                    // when there is neither, so only unsearched slots stay null.
                    pvs[i] = result.Pv.Length > 0 ? result.Pv : result.BestMove != 0 ? [result.BestMove] : [];
                    // Copied to a local so the posted lambda sees this iteration's count rather
                    // than the shared loop variable.
                    int done = i + 1;
                    // Posted rather than set directly because the loop runs off the UI thread; the
                    // disposal check covers posts that arrive after closing.
                    BeginInvoke(() => { if (!IsDisposed) _progress.Value = Math.Min(_progress.Maximum, done); });
                    // An illegal move ends replay, and the remaining slots keep score 0 and a null
                    // PV. Fill stops before that move, at the first unsearched slot.
                    if (i < _line.Count && !position.MakeMove(_line[i].Move)) break;
                }
            }, token);
        }
        // Closing the dialog cancels first, so a progress post that then meets the destroyed
        // window ends the analysis like the cancel itself.
        catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested) { return; }
        // After the await the method is back on the UI thread, so Fill may touch controls; a close
        // that raced the completion stops here instead.
        if (token.IsCancellationRequested || IsDisposed) return;
        Fill(scores, pvs);
    }

    /// <summary>比较损失时把分数压在 ±1500 之内。</summary>
    private static int Clamp(int s) => Math.Clamp(s, -1500, 1500);

    /// <summary>给一步棋定性；返回 -1 表示没有问题。</summary>
    /// <param name="expected">上一步之后这边的分数；第一步时为空。</param>
    internal static int Classify(int before, int after, int? expected, bool playedBest, out int loss, out int gain)
    {
        const int winning = EngineScore.MateThreshold;
        // Example: before 250 and after -50 give a loss of 300. A move that matches the engine's
        // first PV move costs nothing even if the next search scores it lower.
        loss = playedBest ? 0 : Math.Max(0, Clamp(before) - Clamp(after));
        // Losses count half when the side is already well ahead after the move or badly behind
        // before it: before 1200 and after 700 give 500, halved to 250, a mistake rather than a
        // blunder.
        if (Clamp(after) >= 600 || Clamp(before) <= -600) loss /= 2;
        // Gain is how much the opponent's last move improved this side's score: expected 0 and
        // before 200 give a gain of 200.
        gain = expected is { } e ? Clamp(before) - Clamp(e) : 0;
        // Best moves get no verdict, even in mate positions, but loss and gain are still set.
        if (playedBest) return -1;

        // The mate checks use unclamped scores, because clamping would pull mate values out of the
        // mate band.
        if (before >= winning && after < winning) return MissedMate;
        if (after <= -winning && before > -winning) return WalkedIntoMate;
        // This check runs ahead of the size tiers, so a large loss that only returns the score to
        // near where it stood before the gift counts as a missed chance. Example: expected 0,
        // before 200 and after 20 give gain 200 and loss 180, and 20 is at least -50.
        if (expected is { } ex && gain >= 150 && loss >= 100 && Clamp(after) >= Clamp(ex) - 50) return MissedChance;
        if (loss > 400) return Blunder;
        if (loss > 200) return Mistake;
        if (loss > 80) return Dubious;
        return -1;
    }

    /// <summary>
    /// Empty for -1, the no-verdict value.
    /// </summary>
    internal static string KindName(int kind) => kind < 0 ? "" : Kinds[kind];

    private void Fill(int[] scores, int[][] pvs)
    {
        var position = new Position(_startFen);
        var count = new int[2, Kinds.Length];
        var lost = new long[2];
        var counted = new int[2];

        for (int i = 0; i < _line.Count; i++)
        {
            // The move that failed to replay has no searched score after it and gets no verdict.
            if (pvs[i + 1] == null) break;
            int move = _line[i].Move;
            int side = position.Side;
            // Unsearched slots are null; an empty PV gives bestMove 0.
            int[] pv = pvs[i] ?? [];
            int bestMove = pv.Length > 0 ? pv[0] : 0;
            // The next slot is negated because the opponent is to move there, and -scores[i-1] is
            // this side's score before the opponent's previous move.
            int before = scores[i], after = -scores[i + 1];
            int lastAfter = i > 0 ? -scores[i - 1] : before;

            // The first move has no earlier position, so it passes null and gets no gain.
            int kind = Classify(before, after, i > 0 ? lastAfter : null, move == bestMove, out int loss, out int gain);
            counted[side]++;
            // Each move adds at most 1000 to its side's total, so one mate swing contributes no
            // more than ten pawns.
            lost[side] += Math.Min(loss, 1000);
            if (kind >= 0)
            {
                count[side, kind]++;
                // Rendered from the position before the move, for at most eight plies.
                var pvText = PvText(position, pv, 8);
                string best = pvText.Count > 0 ? pvText[0] : "";
                // Scores are converted to red's view for display: before is what the recommended
                // move keeps, and after is what the played move left.
                int redAfter = side == 0 ? after : -after, redBest = side == 0 ? before : -before;
                // Mate verdicts show a dash, since their scores sit in the mate band rather than
                // on the pawn scale.
                string lossText = kind is MissedMate or WalkedIntoMate ? "—" : $"{loss / 100.0:0.0} 兵";
                // The move number counts full rounds: plies 0 and 1 are round 1, and ply 2 starts
                // round 2.
                var item = new ListViewItem([
                    ((i + 2) / 2).ToString(), side == 0 ? "红" : "黑", _line[i].Notation, Kinds[kind], lossText,
                    ScoreText(redAfter), best, string.Join(" ", pvText), ScoreText(redBest)
                ])
                { ForeColor = KindColor(kind) };

                string who = side == 0 ? "红方" : "黑方";
                string header = $"第 {(i + 2) / 2} 回合 {who}走 {_line[i].Notation}：{Kinds[kind]}。";
                var reason = kind switch
                {
                    MissedMate => $"这里{who}有 {EngineScore.MateInMoves(before)} 步杀，应走 {best}；实走之后杀棋没了（{ScoreText(redAfter)}）。",
                    WalkedIntoMate => $"这步之后对方有 {EngineScore.MateInMoves(-after)} 步杀。应走 {best}（{ScoreText(redBest)}）。",
                    MissedChance => $"对方上一步给了机会：本可多得约 {gain / 100.0:0.0} 兵，应走 {best}；实走没抓住（少得 {loss / 100.0:0.0} 兵）。",
                    _ => $"比 AI 推荐少得 {loss / 100.0:0.0} 兵，走后 {ScoreText(redAfter)}；应走 {best}（{ScoreText(redBest)}）。"
                };
                var where = pvText.Count > 1 ? "\n推荐变化：" + string.Join(" ", pvText) : "";
                var row = new Row(side, kind, item, header + reason + where, _line[i], bestMove);
                // The item points back to its Row so the selection handlers can find the detail
                // text and jump target.
                item.Tag = row;
                _rows.Add(row);
            }
            // Replay stops if a move fails, matching where the search stopped.
            if (!position.MakeMove(move)) break;
        }

        for (int side = 0; side < 2; side++)
        {
            for (int k = 0; k < Kinds.Length; k++)
            {
                _statCells[side, k].Text = count[side, k].ToString();
                _statCells[side, k].ForeColor = count[side, k] > 0 ? KindColor(k) : Theme.TextMuted;
            }
            // Averages over every move the side played, flagged or not: a total of 1800 over 20
            // moves shows 0.90 兵.
            _statCells[side, Kinds.Length].Text = counted[side] > 0 ? $"{lost[side] / 100.0 / counted[side]:0.00} 兵" : "—";
            _statCells[side, Kinds.Length].ForeColor = Theme.Text;
        }

        _summary.Text = _rows.Count == 0
            ? $"分析完成（{_line.Count} 步）：没有发现明显的漏着和失误。"
            : $"分析完成（{_line.Count} 步），共找出 {_rows.Count} 处问题。损失 = 比 AI 推荐少得的分（1 兵 = 100 分）：超过 0.8 兵算疑问手、2 兵算失误、4 兵算败着；"
              + "错失良机 = 对方上一步给了机会（多得 1.5 兵以上）却没抓住。";
        // Lists the rows through the current filter choice, which may already be a side filter set
        // by the constructor.
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Rebuilds the list from _rows, reusing each row's ListViewItem, instead of hiding items;
        // BeginUpdate suppresses repainting during the rebuild.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var row in _rows)
        {
            bool show = _filter.SelectedIndex switch
            {
                1 => row.Side == 0,
                2 => row.Side == 1,
                3 => row.Kind is MissedMate or WalkedIntoMate,
                4 => row.Kind == MissedChance,
                _ => true
            };
            if (show) _list.Items.Add(row.Item);
        }
        _list.EndUpdate();
    }

    private static List<string> PvText(Position root, int[] pv, int max)
    {
        // Works on a clone so the caller's replay position is untouched.
        var p = root.Clone();
        var text = new List<string>();
        foreach (int m in pv.Take(max))
        {
            // Stops at the first move that is illegal in the reached position, so a stale PV
            // yields only its valid prefix.
            if (!p.IsLegal(m)) break;
            text.Add(Notation.ToChinese(p, m));
            p.MakeMove(m);
        }
        return text;
    }

    /// <summary>把红方视角的分数写成人能看懂的话。</summary>
    internal static string ScoreText(int redScore)
    {
        // MateThreshold (29000) matches the mate band used in Classify; at or beyond it the score
        // reads as a mate count.
        if (Math.Abs(redScore) >= EngineScore.MateThreshold) return $"{(redScore > 0 ? "红" : "黑")}方 {EngineScore.MateInMoves(Math.Abs(redScore))} 步杀";
        // Within ±300 the score reads as level: 150 shows 均势 +1.5, -300 shows 均势 -3.0, and 0 shows
        // 0.0 with no sign.
        return redScore switch { > 300 => $"红优 {redScore / 100.0:+0.0}", < -300 => $"黑优 {redScore / 100.0:0.0}", _ => $"均势 {redScore / 100.0:+0.0;-0.0;0.0}" };
    }

    /// <summary>
    /// The order must match the kind constants above.
    /// </summary>
    private static readonly string[] Kinds = ["漏杀", "送杀", "败着", "失误", "错失良机", "疑问手"];
    private static readonly Color Bad = Color.FromArgb(200, 30, 30);    // 漏杀、送杀、败着
    private static readonly Color Warn = Color.FromArgb(205, 105, 20);  // 失误
    private static readonly Color Chance = Color.FromArgb(30, 110, 190); // 本可以，没下出来

    /// <summary>
    /// Every cell fills its table slot with no margin and centred text; bold cells also get the
    /// larger font.
    /// </summary>
    internal static Label Cell(string text, Color fore, bool bold = false, Color? back = null) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        Margin = Padding.Empty,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = fore,
        BackColor = back ?? Color.White,
        Font = Theme.Font(bold ? 11f : 10f, bold ? FontStyle.Bold : FontStyle.Regular)
    };

    /// <summary>
    /// Side 0 is red and 1 is black; Node is the played move's node, and Best is the engine's first
    /// PV move, or 0 when there is none.
    /// </summary>
    private sealed record Row(int Side, int Kind, ListViewItem Item, string Detail, MoveNode Node, int Best);
}
