using Chess.Data;

namespace Chess.UI;

/// <summary>表单对话框的底子：一行一个“标签 + 控件”，往下排；底部“确定 / 取消”，
/// 点确定先过 <see cref="ValidateInput"/>，不通过就留在对话框里。</summary>
internal class SimpleDialog : Form
{
    private readonly int _width;
    private readonly FlowLayoutPanel _buttons;
    private int _y;

    public SimpleDialog(string title, int width)
    {
        Dress(this, title);
        _width = Theme.S(width);
        _y = Theme.S(16);
        _buttons = ButtonRow();
        var cancel = new PaperButton("取消") { Margin = Padding.Empty, DialogResult = DialogResult.Cancel };
        var ok = new PaperButton("确定", primary: true) { Margin = Theme.S(0, 0, 10, 0) };
        ok.Click += (_, _) => { if (ValidateInput()) DialogResult = DialogResult.OK; };
        _buttons.Controls.Add(cancel);
        _buttons.Controls.Add(ok);
        Controls.Add(_buttons);
        AcceptButton = ok;
        CancelButton = cancel;
        FitHeight();
    }

    /// <summary>纸色对话框的共同外观：固定边框、不进任务栏，打开时居中到主窗口上。</summary>
    internal static void Dress(Form form, string title)
    {
        form.Text = title;
        form.Icon = AppIcon.Create();
        form.StartPosition = FormStartPosition.CenterParent;
        form.AutoScaleMode = AutoScaleMode.None;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.BackColor = PaperTheme.Back;
        form.Font = Theme.Font(10.5f);
        form.Load += (_, _) => PaperTheme.CenterOnOwner(form);
    }

    /// <summary>对话框底部靠右排的按钮条。</summary>
    internal static FlowLayoutPanel ButtonRow() => new()
    {
        Dock = DockStyle.Bottom,
        FlowDirection = FlowDirection.RightToLeft,
        Height = Theme.S(64),
        Padding = Theme.S(14, 12, 14, 12),
        BackColor = PaperTheme.Bar,
    };

    /// <summary>加一行；标签为空时控件占满整行。height 是未缩放的像素。</summary>
    protected T AddRow<T>(string label, T control, int height) where T : Control
    {
        var row = new Panel
        {
            Location = new Point(Theme.S(20), _y),
            Size = new Size(_width - Theme.S(40), Theme.S(height)),
            Padding = new Padding(0, 0, 0, Theme.S(8)),
            BackColor = PaperTheme.Back,
        };
        control.Dock = DockStyle.Fill;
        row.Controls.Add(control);
        if (label.Length > 0)
            row.Controls.Add(new Label { Text = label, Dock = DockStyle.Left, Width = Theme.S(100), ForeColor = PaperTheme.Ink, Padding = new Padding(0, Theme.S(5), 0, 0) });
        Controls.Add(row);
        // 说明文字按实际需要的高度撑开这一行。
        if (control is Label note)
        {
            int width = row.Width - (label.Length > 0 ? Theme.S(100) : 0);
            int need = TextRenderer.MeasureText(note.Text, note.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height;
            row.Height = Math.Max(row.Height, need + row.Padding.Vertical);
        }
        _y += row.Height;
        FitHeight();
        return control;
    }

    protected TimeRows AddTimeRows(bool timerOn, int minutes, int moveSeconds, int byoyomi)
    {
        var on = AddRow("", new CheckBox { Text = "启用对局计时（超时判负）", Checked = timerOn }, 36);
        var gameMinutes = AddRow("每方局时", new ComboBox(), 40);
        var perMove = AddRow("每步限时", new ComboBox(), 40);
        var byo = AddRow("读秒", new ComboBox(), 40);
        TimeControls.Fill(gameMinutes, perMove, byo);
        return new TimeRows(on, gameMinutes, perMove, byo, minutes, moveSeconds, byoyomi);
    }

    /// <summary>开局局面：标准开局、局面库里存的局面，以及摆谱页摆好的局面（有时）。</summary>
    protected StartRows AddStartRows(IReadOnlyList<SavedPosition>? saved, string? setupFen)
    {
        var box = AddRow("开局", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 40);
        return new StartRows(box, saved ?? [], setupFen);
    }

    protected void Warn(string message) => PaperBox.Tell(this, Text, message);

    /// <summary>点“确定”时检查输入；返回 false 对话框不关（子类自己用 Warn 说明原因）。</summary>
    protected virtual bool ValidateInput() => true;

    private void FitHeight() => ClientSize = new Size(_width, _y + Theme.S(8) + _buttons.Height);

    internal sealed class TimeRows
    {
        private readonly CheckBox _on;
        private readonly ComboBox _minutes, _moveSeconds, _byoyomi;

        public TimeRows(CheckBox on, ComboBox minutes, ComboBox moveSeconds, ComboBox byoyomi,
                        int minutesValue, int moveSecondsValue, int byoyomiValue)
        {
            _on = on;
            _minutes = minutes;
            _moveSeconds = moveSeconds;
            _byoyomi = byoyomi;
            _minutes.SelectedIndex = TimeControls.Nearest(TimeControls.GameMinutes, minutesValue);
            _moveSeconds.SelectedIndex = TimeControls.Nearest(TimeControls.MoveSeconds, moveSecondsValue);
            _byoyomi.SelectedIndex = TimeControls.Nearest(TimeControls.Byoyomis, byoyomiValue);
            _on.CheckedChanged += (_, _) => Sync();
            Sync();
        }

        private void Sync() => _minutes.Enabled = _moveSeconds.Enabled = _byoyomi.Enabled = _on.Checked;

        public bool TimerOn => _on.Checked;
        public int GameMinutes => TimeControls.GameMinutes[Math.Max(0, _minutes.SelectedIndex)];
        public int MoveSeconds => TimeControls.MoveSeconds[Math.Max(0, _moveSeconds.SelectedIndex)];
        public int ByoyomiSeconds => TimeControls.Byoyomis[Math.Max(0, _byoyomi.SelectedIndex)];

        public void ApplyTo(AppSettings settings)
        {
            settings.TimerOn = TimerOn;
            settings.GameMinutes = GameMinutes;
            settings.MoveSeconds = MoveSeconds;
            settings.ByoyomiSeconds = ByoyomiSeconds;
        }
    }

    internal sealed class StartRows
    {
        public const string Standard = "标准开局", Setup = "摆谱局面";
        private readonly ComboBox _box;
        private readonly List<(string Label, string? Fen)> _items = [(Standard, null)];

        public StartRows(ComboBox box, IReadOnlyList<SavedPosition> saved, string? setupFen)
        {
            _box = box;
            _items.AddRange(saved.Select(p => (p.Display, (string?)p.Fen)));
            if (setupFen != null) _items.Add((Setup, setupFen));
            _box.Items.AddRange(_items.Select(i => (object)i.Label).ToArray());
            _box.SelectedIndex = 0;
        }

        /// <summary>null = 标准开局。</summary>
        public string? Fen => _items[Math.Max(0, _box.SelectedIndex)].Fen;
        public string Label => _items[Math.Max(0, _box.SelectedIndex)].Label;

        /// <summary>按名字选中；找不到（或 null）就选标准开局。</summary>
        public void Select(string? label) => _box.SelectedIndex = Math.Max(0, _items.FindIndex(i => i.Label == label));
    }
}
