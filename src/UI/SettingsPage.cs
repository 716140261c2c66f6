/*
 * Builds a scrollable settings form and keeps its controls in sync with a shared AppSettings
 * object. LoadValues copies the settings into the controls, and WriteTo copies the controls back
 * into any AppSettings. Saving writes into the live instance and persists it through the database.
 * Leaving the page compares a trial copy against it to detect unsaved edits. The _loading flag is
 * raised while controls are filled in code, so the engine radio handler does not rebuild the level
 * list or status halfway through a load. The SettingsChanged, EngineChanged and BackRequested
 * events tell the host what happened.
 */
using System.Diagnostics;
using Chess.Data;
using Chess.Engine;

namespace Chess.UI;

/// <summary>设置页。</summary>
internal sealed class SettingsPage : UserControl
{
    readonly ChessDb _db;
    /// <summary>
    /// The live settings instance. Save writes into it directly, while IsDirty only ever writes
    /// into a clone of it.
    /// </summary>
    readonly AppSettings _settings;

    readonly ComboBox _level = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _aiSide = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _aiStart = new() { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 20 };
    /// <summary>
    /// Holds a library entry id only after SetOpening has found that entry in the database; an
    /// unknown id is stored as 0.
    /// </summary>
    long _aiOpening;                                       // 0 = 电脑自己选
    readonly Label _aiOpeningName = new() { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly CheckBox _useOpenings = new()
        { Text = "启用开局库（勾上：电脑执红照先手开局走、电脑执黑可选后手应对；不勾：电脑开局每次随机走）", AutoSize = true };
    readonly CheckBox _pickReply = new() { Text = "后手开局选择（电脑执黑时，红方走完开局让我给电脑挑后手应对）", AutoSize = true };
    readonly NumericUpDown _hintSeconds = new() { Minimum = 1, Maximum = 60 };
    readonly CheckBox _showLegal = new() { Text = "选中棋子时显示可走位置", AutoSize = true };
    readonly CheckBox _showLast = new() { Text = "标出最后一步", AutoSize = true };
    readonly CheckBox _gameReport = new() { Text = "对局结束后弹出棋局点评（失误次数、最大失误、赢棋机会、耗时最长）", AutoSize = true };
    readonly RadioButton _useBuiltin = new() { Text = "AZ引擎", AutoSize = true };
    readonly RadioButton _useExternal = new() { Text = "外部引擎（Pikafish 等 UCI 引擎，需先在下方“引擎设置”里设置路径）", AutoSize = true };
    readonly TextBox _enginePath = new();
    readonly NumericUpDown _threads = new() { Minimum = 1, Maximum = 256 };
    readonly NumericUpDown _hash = new() { Minimum = 16, Maximum = 16384, Increment = 64 };
    readonly Label _engineStatus = new() { AutoSize = false, ForeColor = Theme.TextMuted };
    readonly CheckBox _manners = new() { Text = "练气～元婴：电脑会主动提和，中盘、残局没希望时认输", AutoSize = true };
    readonly CheckBox _levelUp = new() { Text = "电脑输棋后，电脑棋力自动升一档", AutoSize = true };
    readonly CheckBox _useBook = new() { Text = "AZ引擎使用开局库（book.bin）", AutoSize = true };
    readonly CheckBox _timerOn = new() { Text = "启用对局计时（超时判负）", AutoSize = true };
    readonly ComboBox _gameMinutes = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _moveSeconds = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _byoyomi = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _effects = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox _soundOn = new() { Text = "音效（落子、吃子、提示音、读秒）", AutoSize = true };
    readonly CheckBox _voiceOn = new() { Text = "语音播报（吃子、将军、绝杀和杀法名、困毙、提和、认输、超时）", AutoSize = true };
    readonly TextBox _nickName = new() { MaxLength = 20 };
    readonly NumericUpDown _chessYears = new() { Minimum = 0, Maximum = 100 };
    readonly TextBox _sect = new() { MaxLength = 20, PlaceholderText = "如：华山派、青云门（自己起）" };
    readonly ComboBox _mainArt = new() { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 21 };

    /// <summary>正在从 _settings 往控件里灌值。借用 _loading 抑制级联的重建。</summary>
    bool _loading;

    public SettingsPage(ChessDb db, AppSettings settings)
    {
        _db = db;
        _settings = settings;
        BackColor = Theme.Window;
        Dock = DockStyle.Fill;

        // The card has a fixed height, so every table row below is given an absolute height, plus
        // one final percent row that absorbs any leftover space.
        var card = new CardPanel { Dock = DockStyle.Top, Height = Theme.S(1780), Padding = Theme.S(24, 16, 24, 16) };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            BackColor = Theme.Card,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.S(170)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // ── 我的信息 ──
        Section("我的信息");
        Labeled("昵称", _nickName, 40, 260);
        var yearsRow = new FlowLayoutPanel { Height = Theme.S(34), BackColor = Theme.Card, WrapContents = false, Margin = Padding.Empty };
        _chessYears.Width = Theme.S(90); _chessYears.Margin = new Padding(0, Theme.S(4), Theme.S(6), 0);
        yearsRow.Controls.Add(_chessYears);
        yearsRow.Controls.Add(new Label { Text = "年", AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, Theme.S(8), 0, 0) });
        Labeled("棋龄", yearsRow, 40, 200);
        Labeled("门派", _sect, 40, 260);
        // Item 0 stands for "nothing chosen", so art names sit one index higher than in
        // AppSettings.Arts; LoadValues and WriteTo both apply that +1/-1 shift.
        _mainArt.Items.Add("（未选）");
        foreach (string name in AppSettings.Arts)
            _mainArt.Items.Add(name);
        Labeled("主修功法", _mainArt, 40, 260);

        // The three time combos are filled once here; LoadValues only selects indexes in them and
        // WriteTo maps those indexes back to the same TimeControls arrays.
        TimeControls.Fill(_gameMinutes, _moveSeconds, _byoyomi);

        // ── 对局计时（只作用于“人人对战”和“人机对战”）──
        Section("计时（人人对战、人机对战）");
        Labeled("", _timerOn, 34);
        Labeled("每方局时", _gameMinutes, 40, 160);
        Labeled("每步限时", _moveSeconds, 40, 160);
        Labeled("读秒", _byoyomi, 40, 160);

        Section("人机对战");

        // Index 0 is the red side and index 1 the black side; LoadValues clamps the stored value
        // to this 0..1 range.
        _aiSide.Items.AddRange(new object[] { "红方（先走）", "黑方（后走）" });
        Labeled("我执", _aiSide, 40, 260);
        Labeled("开局", _aiStart, 40, 420);
        Labeled("", _useOpenings, 34);

        // 电脑执红时的先手开局。
        var aiOpeningRow = new FlowLayoutPanel { Height = Theme.S(38), BackColor = Theme.Card, WrapContents = false, Margin = Padding.Empty };
        _aiOpeningName.Size = new Size(Theme.S(420), Theme.S(32)); _aiOpeningName.Margin = new Padding(0, Theme.S(2), Theme.S(10), 0);
        var openingPick = new PaperButton("选择…") { Margin = Theme.S(0, 0, 8, 0) };
        // Cancelling the dialog leaves the current opening untouched, while "不指定" below resets it
        // to 0.
        openingPick.Click += (_, _) => PickOpening();
        var openingClear = new PaperButton("不指定") { Margin = Padding.Empty };
        openingClear.Click += (_, _) => SetOpening(0);
        aiOpeningRow.Controls.Add(_aiOpeningName); aiOpeningRow.Controls.Add(openingPick); aiOpeningRow.Controls.Add(openingClear);
        Labeled("先手开局（电脑执红）", aiOpeningRow, 46, 0);

        Labeled("", _pickReply, 34);

        var enginePick = new FlowLayoutPanel { Height = Theme.S(34), BackColor = Theme.Card, WrapContents = false, Margin = Padding.Empty };
        _useBuiltin.Margin = new Padding(0, Theme.S(6), Theme.S(24), 0);
        _useExternal.Margin = new Padding(0, Theme.S(6), 0, 0);
        enginePick.Controls.Add(_useBuiltin); enginePick.Controls.Add(_useExternal);
        Labeled("使用引擎", enginePick, 40, 0);
        Labeled("电脑棋力", _level, 40, 420);
        // Called after Labeled; FillLevels later refills the items but leaves this combo's other
        // properties alone.
        LevelCombo.Apply(_level);
        Labeled("", _manners, 34);
        Labeled("", _levelUp, 34);
        Labeled("显示着法思考时间（秒）", _hintSeconds, 40, 120);

        // ── 特效与声音 ──
        _effects.Items.AddRange(new object[] { "关闭（对局结束用弹窗提示）", "简洁（走子动画、将军提示）", "华丽（再加吃子震动、绝杀暗场冲击）" });
        Section("特效与声音");
        Labeled("特效模式", _effects, 40, 360);
        Labeled("", _soundOn, 34);
        Labeled("", _voiceOn, 34);

        // ── 显示 ──
        Section("显示");
        Labeled("", _showLegal, 34);
        Labeled("", _showLast, 34);
        Labeled("", _gameReport, 34);

        // ── 引擎 ──
        Section("引擎设置");
        var pathRow = new TableLayoutPanel { ColumnCount = 4, Height = Theme.S(42), BackColor = Theme.Card, Margin = Padding.Empty };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 3; i++)
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.S(112)));
        _enginePath.Dock = DockStyle.Fill;
        pathRow.Controls.Add(_enginePath, 0, 0);
        pathRow.Controls.Add(PathButton("选目录…", BrowseFolder), 1, 0);
        pathRow.Controls.Add(PathButton("选文件…", BrowseEngine), 2, 0);
        pathRow.Controls.Add(PathButton("自动检测", AutoDetect), 3, 0);
        Labeled("引擎目录或程序", pathRow, 48, 0);

        Labeled("线程数（两种引擎共用）", _threads, 40, 120);
        Labeled("置换表（MB）", _hash, 40, 120);
        Labeled("", _useBook, 34);

        // Labeled sees a control that is not yet docked and anchors it left and right; setting
        // Dock to Fill on the next line makes the status label fill its whole cell.
        Labeled("", _engineStatus, 124, 0);
        _engineStatus.Dock = DockStyle.Fill;

        // ── 数据 ──
        Section("数据");
        var dataRow = new FlowLayoutPanel { Height = Theme.S(44), BackColor = Theme.Card, WrapContents = false, Margin = Padding.Empty };
        var openFolder = new PaperButton("打开所在文件夹") { Margin = Theme.S(0, 2, 10, 0) };
        // The /select switch makes the file manager open the containing folder with the database
        // file highlighted.
        openFolder.Click += (_, _) => Process.Start("explorer.exe", $"/select,\"{_db.FilePath}\"");
        var backup = new PaperButton("备份数据库…") { Margin = Theme.S(0, 2, 10, 0) };
        backup.Click += (_, _) => Backup();
        var forgetLoss = new PaperButton("清空电脑的输棋记忆") { Margin = Theme.S(0, 2, 10, 0) };
        forgetLoss.Click += (_, _) =>
        {
            // The prompt shows the current number of remembered moves, and the memory is cleared
            // only when the first button is chosen.
            if (PaperBox.Ask(FindForm(), "输棋记忆", $"电脑在练气～元婴档输棋后记住的着法共 {LossMemory.Count} 条。清空后它会忘掉这些教训。确定清空？", "清空", "取消"))
                LossMemory.Clear();
        };
        dataRow.Controls.Add(openFolder);
        dataRow.Controls.Add(backup);
        dataRow.Controls.Add(forgetLoss);
        // With an empty database path, both the caption and the path label end up blank, but the
        // row is still added.
        Labeled(_db.FilePath.Length > 0 ? "数据库文件" : "", new Label { Text = _db.FilePath, AutoEllipsis = true, ForeColor = Theme.TextMuted }, 40, 0);
        Labeled("", dataRow, 52, 0);

        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Adds a row with no control in it; its percent style lets it absorb whatever height the
        // absolute rows leave over.
        table.RowCount++;                              // 最后一行：吃掉多余的高度

        card.Controls.Add(table);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = Theme.S(62),
            BackColor = Theme.Window,
            WrapContents = false,
            Padding = Theme.S(24, 6, 24, 10),
        };
        var ok = new PaperButton("保存返回", true) { Margin = Theme.S(0, 0, 12, 0) };
        ok.Click += (_, _) => SaveAndReturn();
        var cancel = new PaperButton("取消返回") { Margin = Padding.Empty };
        cancel.Click += (_, _) => CancelAndReturn();
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Window };
        scroll.Controls.Add(card);
        // Docked controls are laid out from the last added to the first. The header added last
        // takes the top edge first, the button bar sits below it, and the fill panel gets the
        // rest.
        Controls.Add(scroll);
        Controls.Add(buttons);
        Controls.Add(new PageHeader("设置", "改好后点“保存返回”生效；“取消返回”放弃这次的修改。"));

        // The handlers are attached only after the first load, so filling the controls here cannot
        // trigger them. For the same reason, LoadValues calls SyncTimer itself.
        LoadValues();

        _useExternal.CheckedChanged += (_, _) =>
        {
            // Switching engines rebuilds the level list while keeping the current index, then
            // re-checks the path. It is skipped while code is filling the controls.
            if (!_loading) { FillLevels(_level.SelectedIndex); UpdateEngineStatus(); }
        };
        // The path is checked only when focus leaves the box, not on every keystroke.
        _enginePath.Leave += (_, _) => UpdateEngineStatus();
        _timerOn.CheckedChanged += (_, _) => SyncTimer();

        // ── 小工具：把 label + 控件加到表格末行 ──

        void Section(string text)
        {
            // Each helper call grows RowCount and adds exactly one RowStyle, which keeps the style
            // list aligned with row indexes.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.S(44)));
            var label = new Label
            {
                Text = text,
                Font = Theme.Font(12, FontStyle.Bold),
                ForeColor = Theme.Text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
            };
            table.Controls.Add(label, 0, row);
            table.SetColumnSpan(label, 2);
        }

        /// <summary>
        /// 把 label + 控件加到表格末行。
        /// 传了 <paramref name="width"/> 就定宽并靠左；不传（0）时，未 Dock 填满的控件左右拉伸。
        /// </summary>
        void Labeled(string label, Control control, int height = 40, int width = 0)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.S(height)));
            table.Controls.Add(
                new Label
                {
                    Text = label,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Theme.Text,
                    Font = Theme.Font(10.5f),
                }, 0, row);
            control.Font = Theme.Font(10.5f);
            // For example, width 260 gives a fixed, left-anchored control. Width 0 on an undocked
            // control stretches it across the column. A control already docked to Fill keeps its
            // docking.
            if (width > 0)
            {
                control.Width = Theme.S(width);
                control.Anchor = AnchorStyles.Left;
            }
            else if (control.Dock != DockStyle.Fill)
            {
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            table.Controls.Add(control, 1, row);
        }
    }

    /// <summary>按当前设置重填控件。</summary>
    public void RefreshValues() => LoadValues();

    /// <summary>
    /// Raised after every save, whether or not anything changed.
    /// </summary>
    public event Action? SettingsChanged;
    /// <summary>
    /// Raised only when an engine-related field differs from its value before the save, and always
    /// before SettingsChanged.
    /// </summary>
    public event Action? EngineChanged;
    /// <summary>返回按钮：true=保存过更改 / false=没改动。</summary>
    public event Action<bool>? BackRequested;

    void LoadValues()
    {
        // The first radio assignment below raises CheckedChanged. With _loading set, that handler
        // does nothing, and FillLevels is called explicitly instead.
        _loading = true;
        (_settings.UseExternalEngine ? _useExternal : _useBuiltin).Checked = true;
        FillLevels(_settings.AiLevel);
        _aiSide.SelectedIndex = Math.Clamp(_settings.AiHumanSide, 0, 1);
        // The start list is rebuilt on every load, so positions saved elsewhere since the last
        // load show up here.
        _aiStart.Items.Clear();
        _aiStart.Items.Add("标准开局");
        foreach (var position in SavedPositions.List(_db))
            _aiStart.Items.Add(position.Display);
        // IndexOf returns -1 when the saved name is no longer in the list, for example after it
        // was deleted; Max turns that into 0, the standard opening.
        _aiStart.SelectedIndex = Math.Max(0, _aiStart.Items.IndexOf(_settings.AiStart));
        SetOpening(_settings.AiOpening);
        _useOpenings.Checked = _settings.AiUseOpenings;
        _pickReply.Checked = _settings.AiPickReply;
        // Stored values outside the control ranges are clamped first, because assigning an
        // out-of-range Value to a NumericUpDown throws.
        _hintSeconds.Value = Math.Clamp(_settings.HintSeconds, 1, 60);
        _showLegal.Checked = _settings.ShowLegalMoves;
        _showLast.Checked = _settings.ShowLastMove;
        _gameReport.Checked = _settings.GameReport;
        _enginePath.Text = _settings.EnginePath;
        _threads.Value = Math.Clamp(_settings.EngineThreads, 1, 256);
        _hash.Value = Math.Clamp(_settings.EngineHashMb, 16, 16384);
        _useBook.Checked = _settings.UseBook;
        _manners.Checked = _settings.HumanManners;
        _levelUp.Checked = _settings.AutoLevelUp;
        _timerOn.Checked = _settings.TimerOn;
        _gameMinutes.SelectedIndex = TimeControls.Nearest(TimeControls.GameMinutes, _settings.GameMinutes);
        _moveSeconds.SelectedIndex = TimeControls.Nearest(TimeControls.MoveSeconds, _settings.MoveSeconds);
        _byoyomi.SelectedIndex = TimeControls.Nearest(TimeControls.Byoyomis, _settings.ByoyomiSeconds);
        _effects.SelectedIndex = Math.Clamp(_settings.EffectsMode, 0, 2);
        _soundOn.Checked = _settings.SoundOn;
        _voiceOn.Checked = _settings.VoiceOn;
        _nickName.Text = _settings.NetName;
        _chessYears.Value = Math.Clamp(_settings.ChessYears, 0, 100);
        _sect.Text = _settings.Sect;
        int artIndex = Array.IndexOf(AppSettings.Arts, _settings.MainArt);
        // A name missing from Arts gives -1 + 1 = 0, the "(未选)" item, and "Arts[0]" gives 1.
        _mainArt.SelectedIndex = Math.Max(0, artIndex + 1);
        // The flag is cleared before the two calls below so they run with normal behaviour.
        _loading = false;
        SyncTimer();
        UpdateEngineStatus();
    }

    /// <summary>计时关闭时，局时、每步限时、读秒一并禁用。</summary>
    void SyncTimer() => _moveSeconds.Enabled = _byoyomi.Enabled = _gameMinutes.Enabled = _timerOn.Checked;

    void SetOpening(long id)
    {
        // A non-positive id never reaches the database. An id with no matching entry is treated
        // the same as 0.
        var entry = id > 0 ? _db.GetLibraryEntry(id) : null;
        _aiOpening = entry != null ? id : 0;
        _aiOpeningName.ForeColor = entry != null ? Theme.Text : Theme.TextMuted;
        _aiOpeningName.Text = entry == null ? "不指定（电脑自己走）" : OpeningPickDialog.Describe(entry);
    }

    void PickOpening()
    {
        using var dialog = new OpeningPickDialog(_db, _aiOpening);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        // A dialog closed with OK but with nothing selected sets 0, which clears the opening.
        SetOpening(dialog.Selected?.Id ?? 0);
    }

    internal void SetOpeningForTest(long id) => SetOpening(id);
    internal string OpeningTextForTest => _aiOpeningName.Text;

    /// <summary>把控件里的值灌进一份 AppSettings（昵称留空时沿用原值）。</summary>
    void WriteTo(AppSettings s)
    {
        // Max(0, …) turns a -1 "nothing selected" index into 0, both for the stored numbers and
        // for the lookups into the TimeControls arrays.
        s.AiLevel = Math.Max(0, _level.SelectedIndex);
        s.AiHumanSide = Math.Max(0, _aiSide.SelectedIndex);
        // Index 0 is "标准开局" and is stored as an empty string; any other choice is stored as its
        // display text, which LoadValues matches by text again.
        s.AiStart = _aiStart.SelectedIndex > 0 ? (string)_aiStart.SelectedItem! : "";
        s.AiOpening = _aiOpening;
        s.AiUseOpenings = _useOpenings.Checked;
        s.AiPickReply = _pickReply.Checked;
        s.HintSeconds = (int)_hintSeconds.Value;
        s.ShowLegalMoves = _showLegal.Checked;
        s.ShowLastMove = _showLast.Checked;
        s.GameReport = _gameReport.Checked;
        s.UseExternalEngine = _useExternal.Checked;
        s.EnginePath = _enginePath.Text.Trim();
        s.EngineThreads = (int)_threads.Value;
        s.EngineHashMb = (int)_hash.Value;
        s.UseBook = _useBook.Checked;
        s.HumanManners = _manners.Checked;
        s.AutoLevelUp = _levelUp.Checked;
        s.TimerOn = _timerOn.Checked;
        s.GameMinutes = TimeControls.GameMinutes[Math.Max(0, _gameMinutes.SelectedIndex)];
        s.MoveSeconds = TimeControls.MoveSeconds[Math.Max(0, _moveSeconds.SelectedIndex)];
        s.ByoyomiSeconds = TimeControls.Byoyomis[Math.Max(0, _byoyomi.SelectedIndex)];
        s.EffectsMode = Math.Max(0, _effects.SelectedIndex);
        s.SoundOn = _soundOn.Checked;
        s.VoiceOn = _voiceOn.Checked;
        // A blank or whitespace-only nickname leaves s.NetName unchanged. Because of this,
        // clearing the box never counts as an edit in IsDirty.
        if (_nickName.Text.Trim().Length > 0)
            s.NetName = _nickName.Text.Trim();
        s.ChessYears = (int)_chessYears.Value;
        s.Sect = _sect.Text.Trim();
        // Undoes the +1 shift from the "(未选)" item: index 3 maps to Arts[2], and index 0 maps to
        // an empty string.
        s.MainArt = _mainArt.SelectedIndex > 0 ? AppSettings.Arts[_mainArt.SelectedIndex - 1] : "";
    }

    /// <summary>相对设置页载入时，有没有未保存的改动（比对一份试投影，不碰真正的 _settings）。</summary>
    public bool IsDirty
    {
        get
        {
            // The trial copy gets the same WriteTo rules as a real save, so only differences that
            // Save would actually write count as dirty.
            var trial = _settings.Clone();
            WriteTo(trial);
            return !trial.SameAs(_settings);
        }
    }

    void Save()
    {
        // The snapshot is taken before writing so that the engine fields can be compared once the
        // new values are in.
        var before = _settings.Clone();
        WriteTo(_settings);
        // Persisted right away; there is no separate commit step after this call.
        _settings.Save(_db);
        _nickName.Text = _settings.NetName;              // 昵称留空时恢复原值
        // Refreshed because the trimmed, saved path may differ from the text that was typed.
        UpdateEngineStatus();

        // 引擎开关、路径、线程、置换表、开局库有变更 → EngineChanged。
        if (before.UseExternalEngine != _settings.UseExternalEngine ||
            before.EnginePath != _settings.EnginePath ||
            before.EngineThreads != _settings.EngineThreads ||
            before.EngineHashMb != _settings.EngineHashMb ||
            before.UseBook != _settings.UseBook)
            EngineChanged?.Invoke();

        SettingsChanged?.Invoke();
    }

    /// <summary>保存当前改动并返回（底部"保存返回"）。</summary>
    void SaveAndReturn()
    {
        Save();
        // The argument true tells the host that a save happened.
        BackRequested?.Invoke(true);
    }

    /// <summary>放弃这次在设置页里的改动，按已保存的设置重新载入控件并返回（底部"取消返回"）。</summary>
    void CancelAndReturn()
    {
        // Re-reading _settings discards every unsaved edit, so the page shows the stored values
        // the next time it opens.
        LoadValues();
        BackRequested?.Invoke(false);
    }

    /// <summary>离开设置页前问一声：保存/不保存/继续修改。</summary>
    public bool ConfirmLeave()
    {
        // Clean pages leave without asking. Otherwise the answer is true when leaving may go ahead
        // and false to stay on the page.
        if (!IsDirty) return true;
        switch (PaperBox.Show(FindForm(), "设置", "设置有改动还没保存。", new[] { "保存", "不保存", "继续修改" }, 0, 2))
        {
            case 0: Save(); return true;
            case 1: LoadValues(); return true;      // 放弃这次的改动
            default: return false;
        }
    }

    internal void SaveNowForTest(string nickName)
    {
        // Goes through the same path as the button, so the nickname rule, both change events and
        // BackRequested(true) all fire.
        _nickName.Text = nickName;
        SaveAndReturn();
    }

    internal void CancelForTest() => CancelAndReturn();

    internal void SetAiForTest(int side, int level, int minutesIndex)
    {
        // The indexes are assigned directly without clamping, so an index outside a combo's items
        // throws.
        _aiSide.SelectedIndex = side;
        _level.SelectedIndex = level;
        _gameMinutes.SelectedIndex = minutesIndex;
    }

    internal void SetAiStartForTest(int index) => _aiStart.SelectedIndex = index;

    void UpdateEngineStatus()
    {
        string cpu = "本机 CPU：" + CpuFeatures.Current.Describe();
        // The empty check runs on the trimmed text, so a path of only spaces counts as unset.
        string path = _enginePath.Text.Trim();
        if (path.Length == 0)
        {
            _engineStatus.ForeColor = Theme.TextMuted;
            _engineStatus.Text = "未设置外部引擎，使用AZ引擎。把 Pikafish 官方发布包解压到程序上级目录的 AI 文件夹后点“自动检测”，或用“选目录…”指定解压目录（会按本机 CPU 自动挑版本）。\n" + cpu;
            return;
        }

        // A null error means the path was verified, so verified is used with the null-forgiving
        // operator. Any non-null error is shown in red together with the CPU line.
        var verified = EngineHost.Describe(path, out string? error);
        if (error != null)
        {
            _engineStatus.ForeColor = Theme.Red;
            _engineStatus.Text = error + "\n" + cpu;
            return;
        }

        _engineStatus.ForeColor = Theme.Green;
        _engineStatus.Text =
            $"将使用：{verified!.ExePath}（{verified.ArchDescription}）\n" +
            $"权重文件：{verified.EvalFile ?? "（非 Pikafish，未指定）"}\n" +
            cpu + (_useExternal.Checked ? "" : "\n在上方“人机对战 → 使用引擎”里选“外部引擎”后生效。");
    }

    void BrowseFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "选择 Pikafish 解压后的目录（会按本机 CPU 自动挑选 exe）",
            UseDescriptionForTitle = true,
        };
        // Starts browsing at the current path only when it is an existing directory; otherwise the
        // dialog opens at its default location.
        if (Directory.Exists(_enginePath.Text))
            dlg.InitialDirectory = _enginePath.Text;
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        SetEnginePath(dlg.SelectedPath);
    }

    void AutoDetect()
    {
        var found = EngineLocator.AutoDetect(CpuFeatures.Current);
        if (found == null)
        {
            // DefaultIfEmpty supplies the fallback line when no search roots exist, so the message
            // never ends with an empty list.
            string where = string.Join("\n", EngineLocator.DefaultRoots().DefaultIfEmpty("（程序目录及上级目录下没有 AI 或 engines 文件夹）"));
            PaperBox.Tell(FindForm(), "自动检测", "没有找到 Pikafish。已查找：\n" + where);
            return;
        }
        // Only the path is passed on. The location part of the tuple is ignored here.
        SetEnginePath(found.Value.Path);
    }

    void SetEnginePath(string path)
    {
        _enginePath.Text = path;
        // 路径有效就自动切到“外部引擎”，否则切回AZ引擎。
        _loading = true;
        (EngineHost.Describe(path, out string? error) != null && error == null ? _useExternal : _useBuiltin).Checked = true;
        FillLevels(_level.SelectedIndex);
        _loading = false;
        UpdateEngineStatus();
    }

    void FillLevels(int selected)
    {
        // The caller's flag is restored instead of cleared, so calls from LoadValues or
        // SetEnginePath stay suppressed until those callers finish.
        bool wasLoading = _loading;
        _loading = true;
        _level.BeginUpdate();
        _level.Items.Clear();
        foreach (var level in AppSettings.Levels)
            _level.Items.Add(level.Display());
        // For example, -1 becomes 0, and an index past the end becomes the last level, so a stored
        // level beyond the current list still selects something.
        _level.SelectedIndex = Math.Clamp(selected, 0, AppSettings.Levels.Length - 1);
        _level.EndUpdate();
        _loading = wasLoading;
    }

    void BrowseEngine()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "选择 UCI 引擎程序",
            Filter = "引擎程序 (*.exe)|*.exe",
        };
        // Only a path to an existing file gives the dialog a starting folder, taken from that
        // file's directory.
        if (File.Exists(_enginePath.Text))
            dlg.InitialDirectory = Path.GetDirectoryName(_enginePath.Text);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        SetEnginePath(dlg.FileName);
    }

    void Backup()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "备份数据库",
            Filter = "SQLite 数据库 (*.db)|*.db",
            FileName = $"chess-backup-{DateTime.Now:yyyyMMdd-HHmm}.db",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        try
        {
            _db.BackupTo(dlg.FileName);
            PaperBox.Tell(FindForm(), "备份", "备份完成。");
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException)
        {
            PaperBox.Tell(FindForm(), "备份", "备份失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Static because it only wraps the given action in a Click handler. The button fills its table
    /// cell with a left gap.
    /// </summary>
    static Button PathButton(string text, Action click)
    {
        var button = new PaperButton(text) { Dock = DockStyle.Fill, Margin = new Padding(Theme.S(8), 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }
}
