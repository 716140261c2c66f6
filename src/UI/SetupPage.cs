/*
 * Position editor built around a flat _cells array that every edit changes. After each edit,
 * ShowBoard rebuilds the displayed Position from _cells and the side-to-move radio buttons, then
 * runs SetupRules.Validate again, so _issues matches what is on the board. Start, saving and
 * ValidFen all refuse while _issues is not empty. The palette decides what a click places. The
 * saved list reads and writes the database through SavedPositions and raises SavedPositionsChanged
 * after each change. LoadForEdit reuses the page for in-game adjustment by hiding the header and
 * relabelling the start button.
 */
using System.Drawing.Drawing2D;
using Chess.Core;
using Chess.Data;

namespace Chess.UI;

/// <summary>棋盘摆谱：在棋盘上放、拿棋子，选轮到哪方走，随时检查局面合不合规；
/// 局面可存进局面库（让子局也在库里），也可以直接从这里开局。「棋局调整」对话框里也用它。</summary>
internal sealed class SetupPage : UserControl
{
    private const string Intro = "选中右边的棋子，点棋盘放下；点已有的同一个子或右键拿掉。选好轮到哪方走，局面合规就能开局，也可以存进局面库。";

    private readonly ChessDb _db;
    /// <summary>
    /// Called only when 当前对局 is clicked, so it gives the game's position at that moment.
    /// </summary>
    private readonly Func<Position> _currentPosition;
    private readonly XiangqiBoard _board = new() { Dock = DockStyle.Fill, EditMode = true, ShowLastMove = false };
    private readonly PiecePalette _palette = new() { Dock = DockStyle.Top };
    private readonly RadioButton _redFirst = new() { Text = "红方先走", AutoSize = true, Checked = true };
    private readonly RadioButton _blackFirst = new() { Text = "黑方先走", AutoSize = true };
    private readonly Label _intro = new() { Dock = DockStyle.Top, Text = Intro };
    private readonly Label _problems = new() { Dock = DockStyle.Top };
    private readonly ListBox _saved = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly IconButton _start = new("\uE768", "开始对局", ButtonKind.Success);
    private readonly PageHeader _header = new("棋盘摆谱", "摆残局、让子局或任意局面，检查合规后开局；摆好的局面可以存进局面库。");
    private sbyte[] _cells = new Position().CopyBoard();
    /// <summary>
    /// Empty until the constructor's ShowBoard fills it.
    /// </summary>
    private List<string> _issues = [];

    public SetupPage(ChessDb db, Func<Position> currentPosition)
    {
        _db = db;
        _currentPosition = currentPosition;
        BackColor = Theme.Window;
        Dock = DockStyle.Fill;

        var boardCard = new CardPanel { Dock = DockStyle.Fill, Padding = Theme.S(8, 8, 8, 8) };
        _board.BackColor = Theme.Card;
        _board.SquareClicked += OnSquareClicked;
        boardCard.Controls.Add(_board);

        var side = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.S(36), BackColor = Theme.Card, WrapContents = false };
        _redFirst.Margin = Theme.S(0, 6, 24, 0);
        _blackFirst.Margin = Theme.S(0, 6, 0, 0);
        // Only red's button is hooked up. Radio buttons in one panel switch each other, so
        // clicking either one changes red's state and fires this handler.
        _redFirst.CheckedChanged += (_, _) => ShowBoard();
        side.Controls.Add(_redFirst);
        side.Controls.Add(_blackFirst);

        var tools = Row(DockStyle.Top,
            ("\uE72C", "初始局面", () => LoadFen(Position.StartFen)),
            ("\uE74D", "只留将帅", () => { _cells = _cells.Select(p => Piece.TypeOf(p) == Piece.King ? p : Piece.Empty).ToArray(); ShowBoard(); }),
            ("\uE8E5", "当前对局", () => LoadFen(_currentPosition().ToFen())));
        var savedButtons = Row(DockStyle.Bottom,
            ("\uE8E5", "载入", LoadSelected),
            ("\uE74E", "保存局面", SaveCurrent),
            ("\uE74D", "删除", DeleteSelected));
        var startRow = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(56), BackColor = Theme.Card, Padding = Theme.S(0, 8, 0, 0) };
        _start.Dock = DockStyle.Fill;
        _start.Click += (_, _) => Start();
        startRow.Controls.Add(_start);

        _intro.Height = Theme.S(64);
        _intro.ForeColor = Theme.TextMuted;
        _problems.Height = Theme.S(84);
        _problems.Padding = Theme.S(0, 6, 0, 0);
        _palette.Height = Theme.S(104);
        _palette.BackColor = Theme.Card;
        _saved.Font = Theme.Font(10.5f);
        _saved.BackColor = Theme.Subtle;
        _saved.DoubleClick += (_, _) => LoadSelected();
        var savedTitle = new Label { Dock = DockStyle.Top, Height = Theme.S(28), Text = "局面库（含让子局）", Font = Theme.Font(10.5f, FontStyle.Bold), ForeColor = Theme.Text };

        var right = new CardPanel { Dock = DockStyle.Right, Width = Theme.S(440), Padding = Theme.S(16, 12, 16, 12) };
        // 停靠按加入的倒序排：最后加的排在最外边。
        right.Controls.Add(_saved);
        right.Controls.Add(savedButtons);
        right.Controls.Add(startRow);
        right.Controls.Add(savedTitle);
        right.Controls.Add(_problems);
        right.Controls.Add(tools);
        right.Controls.Add(side);
        right.Controls.Add(_palette);
        right.Controls.Add(_intro);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window };
        content.Controls.Add(boardCard);
        // Narrow spacer that separates the board card from the right card.
        content.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(14), BackColor = Theme.Window });
        content.Controls.Add(right);
        Controls.Add(content);
        Controls.Add(_header);

        ReloadSavedPositions();
        ShowBoard();
    }

    /// <summary>点“开始对局”且局面合规：（FEN, 轮到哪方走）。</summary>
    public event Action<string, int>? StartRequested;
    /// <summary>局面库里存了或删了局面。</summary>
    public event Action? SavedPositionsChanged;

    /// <summary>合规时的局面 FEN，不合规为 null。</summary>
    public string? ValidFen => _issues.Count == 0 ? Position.BuildFen(_cells, Side) : null;

    /// <summary>「棋局调整」：载入对局中的局面来改；net 是网络对弈时开始按钮的文字和说明。</summary>
    public void LoadForEdit(string fen, (string group, string sub)? net)
    {
        // A non-null net tuple supplies the start text and intro text; null uses the local
        // wording.
        _header.Visible = false;
        _start.Text = net?.group ?? "按这个局面接着下";
        _intro.Text = net?.sub ?? "调整棋子和轮到哪方走，点“按这个局面接着下”从这里继续这盘棋。";
        LoadFen(fen);
    }

    public void ReloadSavedPositions()
    {
        // Updates are suspended while refilling. Any previous selection is lost.
        _saved.BeginUpdate();
        _saved.Items.Clear();
        foreach (var p in SavedPositions.List(_db)) _saved.Items.Add(p);
        _saved.EndUpdate();
    }

    /// <summary>
    /// The side to move comes only from the radio buttons.
    /// </summary>
    private int Side => _blackFirst.Checked ? Piece.Black : Piece.Red;

    private void LoadFen(string fen)
    {
        var p = new Position(fen);
        _cells = p.CopyBoard();
        (p.Side == Piece.Black ? _blackFirst : _redFirst).Checked = true;
        ShowBoard();
    }

    private void ShowBoard()
    {
        // Goes through a FEN so the board shows exactly what Start would pass on.
        _board.Position = new Position(Position.BuildFen(_cells, Side));
        _issues = SetupRules.Validate(_cells, Side);
        _problems.ForeColor = _issues.Count > 0 ? Theme.Red : Theme.Green;
        _problems.Text = _issues.Count > 0 ? "局面不合规：\n" + string.Join("\n", _issues) : "局面合规，可以开局。";
        // Grows the label to fit every issue line, never going below the base height.
        _problems.Height = Math.Max(Theme.S(84), TextRenderer.MeasureText(_problems.Text, _problems.Font).Height + _problems.Padding.Vertical + Theme.S(8));
    }

    private void OnSquareClicked(int sq, MouseButtons button)
    {
        // A right click, or a click on a square holding the selected piece, removes it. Otherwise
        // the selected piece is placed, and selecting the eraser places Empty.
        sbyte piece = button == MouseButtons.Right || _cells[sq] == _palette.Selected ? Piece.Empty : _palette.Selected;
        // Nothing changed, so no revalidation or redraw is needed.
        if (_cells[sq] == piece) return;
        _cells[sq] = piece;
        ShowBoard();
    }

    private void Start()
    {
        if (_issues.Count > 0)
        {
            PaperBox.Tell(FindForm(), "棋盘摆谱", "局面不合规：\n" + string.Join("\n", _issues));
            return;
        }
        // The FEN and the side are rebuilt from the current state at the moment of the click.
        StartRequested?.Invoke(Position.BuildFen(_cells, Side), Side);
    }

    private void LoadSelected()
    {
        if (_saved.SelectedItem is SavedPosition p) LoadFen(p.Fen);
    }

    private void SaveCurrent()
    {
        if (ValidFen is not { } fen)
        {
            PaperBox.Tell(FindForm(), "保存局面", "局面不合规，不能保存：\n" + string.Join("\n", _issues));
            return;
        }
        // The default name is the current month, day and time. Cancelling returns null and leaves
        // silently, while an empty name is refused with a message.
        if (TextPromptDialog.Ask(FindForm(), "保存局面", "局面名称：", $"局面 {DateTime.Now:MM-dd HH:mm}") is not { } name) return;
        if (name.Length == 0)
        {
            PaperBox.Tell(FindForm(), "保存局面", "没有填局面名称，局面没有保存。");
            return;
        }
        long id = SavedPositions.Add(_db, SavedPositions.MyGroup, name, fen);
        ReloadSavedPositions();
        // The list is reloaded, then the new entry is selected again by the id returned from Add.
        _saved.SelectedItem = _saved.Items.Cast<SavedPosition>().FirstOrDefault(p => p.Id == id);
        SavedPositionsChanged?.Invoke();
    }

    private void DeleteSelected()
    {
        if (_saved.SelectedItem is not SavedPosition p) return;
        // The confirmation defaults to No, so pressing Enter does not delete.
        if (!PaperBox.Ask(FindForm(), "删除", $"从局面库删除「{p.Display}」？", "删除", "取消", defaultNo: true)) return;
        SavedPositions.Delete(_db, p.Id);
        ReloadSavedPositions();
        SavedPositionsChanged?.Invoke();
    }

    private static FlowLayoutPanel Row(DockStyle dock, params (string Glyph, string Text, Action Click)[] buttons)
    {
        var row = new FlowLayoutPanel { Dock = dock, Height = Theme.S(48), BackColor = Theme.Card, WrapContents = false, Padding = Theme.S(0, 4, 0, 0) };
        foreach (var (glyph, text, click) in buttons)
        {
            var button = new IconButton(glyph, text, ButtonKind.Flat) { Margin = Theme.S(0, 0, 6, 0) }.FitWidth();
            button.Click += (_, _) => click();
            row.Controls.Add(button);
        }
        return row;
    }

    /// <summary>摆子用的棋子盘：上排红子、下排黑子，最右是“拿掉”。</summary>
    private sealed class PiecePalette : Control
    {
        private const int Columns = 8;

        public PiecePalette()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>点棋盘时放下的子；0 = 拿掉。</summary>
        public sbyte Selected { get; private set; } = Piece.Make(Piece.Red, Piece.Rook);

        /// <summary>
        /// Cells are square: the smaller of a column's width and half the height, keeping two rows
        /// of round cells.
        /// </summary>
        private float Cell => Math.Min(Width / (float)Columns, Height / 2f);

        /// <summary>第 row 排第 col 格的子（右上角是“拿掉”，右下角空着）。</summary>
        private static sbyte? At(int row, int col) =>
            col < Piece.Pawn ? Piece.Make(row, col + 1) : row == 0 ? Piece.Empty : (sbyte?)null;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Hit testing by cell: clicks right of the last column, below the second row, or on a
            // null cell are ignored.
            int col = (int)(e.X / Cell), row = (int)(e.Y / Cell);
            if (col >= Columns || row >= 2 || At(row, col) is not { } piece) return;
            Selected = piece;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cell = Cell, r = cell * 0.42f;
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < Columns; col++)
                {
                    if (At(row, col) is not { } piece) continue;
                    var c = new PointF(col * cell + cell / 2, row * cell + cell / 2);
                    // The glow is drawn first, so it sits behind the selected piece.
                    if (piece == Selected)
                    {
                        using var glow = new SolidBrush(Color.FromArgb(110, Theme.Accent));
                        g.FillEllipse(glow, c.X - r * 1.18f, c.Y - r * 1.18f, r * 2.36f, r * 2.36f);
                    }
                    if (piece != Piece.Empty)
                    {
                        // The selected piece is drawn lifted, and the palette always uses the Wood
                        // style.
                        PieceRenderer.Draw(g, c, r, piece, piece == Selected, BoardStyle.Wood);
                        continue;
                    }
                    // The eraser cell is drawn as a dashed circle with its label in place of a
                    // piece.
                    using var pen = new Pen(Theme.TextMuted, Theme.S(1.5f)) { DashStyle = DashStyle.Dash };
                    g.DrawEllipse(pen, c.X - r, c.Y - r, 2 * r, 2 * r);
                    TextRenderer.DrawText(g, "拿掉", Theme.Font(9.5f), Rectangle.Round(new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r)),
                        Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
        }
    }
}
