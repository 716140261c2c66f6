/*
 * Holds two modal dialogs built from SimpleDialog rows and the host that picks the move engine.
 * FamousGameDialog edits a game record's metadata and hands back an edited copy. NewGameTimeDialog
 * gathers side, start position and time control for a new game. EngineHost starts an external UCI
 * engine, keyed by path, thread count and hash size. It reuses or shares that start while the key
 * is unchanged, and otherwise falls back to the built-in engine. Call EnsureAsync before reading
 * Current, because Current never starts anything itself.
 */
using Chess.Data;
using Chess.Engine;
using System.IO;

namespace Chess.UI;

internal sealed class FamousGameDialog : SimpleDialog
{
    /// <summary>
    /// Kept so Result can copy every field this dialog does not edit.
    /// </summary>
    private readonly FamousGame _source;
    private readonly ComboBox _category, _collection, _result;
    private readonly TextBox _title, _red, _redTeam, _black, _blackTeam, _date, _event, _round, _place, _opening, _remark;

    /// <summary>
    /// The order of this array is the order of the result combo items, so a combo index is also an
    /// index into this array.
    /// </summary>
    private static readonly (string Key, string Label)[] Results =
        [("1-0", "红胜"), ("0-1", "黑胜"), ("1/2-1/2", "和棋"), ("*", "未知")];

    public FamousGameDialog(string caption, FamousGame game, IEnumerable<FamousGroup> groups)
        : base(caption, 620)
    {
        _source = game;
        _title = AddRow("标题", new TextBox { Text = game.Title }, 40);
        _red = AddRow("红方", new TextBox { Text = game.Red }, 40);
        _redTeam = AddRow("红方单位", new TextBox { Text = game.RedTeam }, 40);
        _black = AddRow("黑方", new TextBox { Text = game.Black }, 40);
        _blackTeam = AddRow("黑方单位", new TextBox { Text = game.BlackTeam }, 40);
        _result = AddRow("结果", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 40);
        foreach (var (_, label) in Results) _result.Items.Add(label);
        // FindIndex gives -1 for a result that is not listed, such as an empty string. Math.Max
        // turns that into 0, so the dialog shows the first entry and saving writes "1-0".
        _result.SelectedIndex = Math.Max(0, Array.FindIndex(Results, r => r.Key == game.Result));
        _date = AddRow("对局时间", new TextBox { Text = game.Date, PlaceholderText = "如 1979-09-18，只知道年份就写 1979" }, 40);
        _event = AddRow("出处", new TextBox { Text = game.Event, PlaceholderText = "赛事名或书名，如 1979年第四届全运会、《梅花谱》" }, 40);
        _round = AddRow("轮次", new TextBox { Text = game.Round }, 40);
        _place = AddRow("地点", new TextBox { Text = game.Place }, 40);
        _opening = AddRow("开局", new TextBox { Text = game.Opening }, 40);
        // These combos keep the default editable style, so users can type a new category or group
        // that is not in the list.
        _category = AddRow("大类", new ComboBox { Text = game.Category }, 40);
        _collection = AddRow("分组", new ComboBox { Text = game.Collection }, 40);
        var known = groups.ToList();
        // Blank names are skipped and duplicates removed. The group list is capped at 500 entries
        // to keep the dropdown usable.
        foreach (var c in known.Select(g => g.Category).Where(c => c.Length > 0).Distinct()) _category.Items.Add(c);
        foreach (var c in known.Select(g => g.Collection).Where(c => c.Length > 0).Distinct().Take(500)) _collection.Items.Add(c);
        _category.Text = game.Category;
        _collection.Text = game.Collection;
        _remark = AddRow("备注", new TextBox { Text = game.Remark, Multiline = true, ScrollBars = ScrollBars.Vertical }, 72);
    }

    /// <summary>
    /// Built with a `with` copy, so each read returns a new record with trimmed text. A blank
    /// category becomes the default import category, and a -1 combo index falls back to the first
    /// result key.
    /// </summary>
    public FamousGame Result => _source with
    {
        Title = _title.Text.Trim(),
        Red = _red.Text.Trim(),
        RedTeam = _redTeam.Text.Trim(),
        Black = _black.Text.Trim(),
        BlackTeam = _blackTeam.Text.Trim(),
        Result = Results[Math.Max(0, _result.SelectedIndex)].Key,
        Date = _date.Text.Trim(),
        Event = _event.Text.Trim(),
        Round = _round.Text.Trim(),
        Place = _place.Text.Trim(),
        Opening = _opening.Text.Trim(),
        Category = _category.Text.Trim().Length > 0 ? _category.Text.Trim() : "我的导入",
        Collection = _collection.Text.Trim(),
        Remark = _remark.Text.Trim()
    };

    /// <summary>
    /// Any one of title, red player or black player is enough; text made only of whitespace does
    /// not count.
    /// </summary>
    protected override bool ValidateInput()
    {
        if (_title.Text.Trim().Length > 0 || _red.Text.Trim().Length > 0 || _black.Text.Trim().Length > 0) return true;
        Warn("请至少填写标题或双方棋手。");
        return false;
    }
}

/// <summary>A new game: side to play + time control together (the sides start at equal time).</summary>
internal sealed class NewGameTimeDialog : SimpleDialog
{
    private readonly TimeRows _time;
    private readonly ComboBox? _side;
    private readonly StartRows? _start;

    /// <summary>
    /// Builds the dialog from the stored settings for a human-vs-human game. It always shows the
    /// start-position rows and never asks for a side, because mySide keeps its default of -1.
    /// </summary>
    public NewGameTimeDialog(AppSettings settings, string? setupFen = null, IReadOnlyList<SavedPosition>? saved = null)
        : this("新局（人人对弈）", settings.TimerOn, settings.GameMinutes,
            settings.MoveSeconds, settings.ByoyomiSeconds,
            "走第一步后开始计时；局时用完后进入读秒（每步限读秒的秒数，局时不增加），读秒或单步超时判负。"
            + "不计时也会记双方用时。这里的设置会记住，作为下次开局的默认值。",
            startRows: true, setupFen: setupFen, saved: saved)
    { }

    /// <summary>
    /// Rows are added in this order: side, start position, time control, note. The side row only
    /// appears when mySide is 0 or more, and any value other than 1 selects red.
    /// </summary>
    public NewGameTimeDialog(string title, bool timerOn, int minutes, int moveSeconds, int byoyomi,
                             string note, int mySide = -1, bool startRows = false, string? setupFen = null,
                             string? startLabel = null, IReadOnlyList<SavedPosition>? saved = null)
        : base(title, 520)
    {
        if (mySide >= 0)
        {
            _side = AddRow("我执", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 40);
            _side.Items.AddRange(["红方（先走）", "黑方（后走）"]);
            _side.SelectedIndex = mySide == 1 ? 1 : 0;
        }
        if (startRows)
        {
            _start = AddStartRows(saved, setupFen);
            _start.Select(startLabel);
        }
        _time = AddTimeRows(timerOn, minutes, moveSeconds, byoyomi);
        AddRow("", new Label { Text = note, ForeColor = Theme.TextMuted }, 48);
    }

    /// <summary>Which side the human takes locally (0 = red, 1 = black), or -1 if not asked.</summary>
    public int MySide => _side is null ? -1 : (_side.SelectedIndex == 1 ? 1 : 0);
    /// <summary>
    /// Null when the dialog was built without start rows. In that case StartLabel falls back to the
    /// standard-opening label.
    /// </summary>
    public string? StartFen => _start?.Fen;
    public string StartLabel => _start?.Label ?? "标准开局";
    public bool TimerOn => _time.TimerOn;
    public int GameMinutes => _time.GameMinutes;
    public int MoveSeconds => _time.MoveSeconds;
    public int ByoyomiSeconds => _time.ByoyomiSeconds;
    /// <summary>
    /// Writes only the time-control values back to the settings; the side and start choices are
    /// left to the caller.
    /// </summary>
    public void ApplyTo(AppSettings settings) => _time.ApplyTo(settings);
}

/// <summary>
/// Owns the move-engine lifetime: Pikafish if the configured path starts it (restarting only when that
/// path, the thread count or the hash size changes), the built-in engine otherwise.
/// </summary>
internal sealed class EngineHost : IDisposable
{
    private readonly AppSettings _settings;
    private UciEngine? _external;
    private readonly BuiltinEngine _builtin = new();
    /// <summary>
    /// Identifies the configuration of the external engine that is running or was last tried, for
    /// example "path|4|256". A change in any of the three parts means a restart.
    /// </summary>
    private string _externalKey = "";
    /// <summary>
    /// The start that is still in progress, so callers with the same key can await it instead of
    /// launching a second process. It is cleared in the finally block whether the start succeeds or
    /// fails.
    /// </summary>
    private Task<UciEngine>? _starting;

    public EngineHost(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Returns the external engine only while one is running; in every other case it returns the
    /// built-in engine.
    /// </summary>
    public IChessEngine Current => _external ?? (IChessEngine)_builtin;
    public BuiltinEngine Builtin => _builtin;
    public string? LastError { get; private set; }
    /// <summary>Which Pikafish build is actually running (null when the built-in engine is).</summary>
    public EngineLocation? Location { get; private set; }

    public async Task<IChessEngine> EnsureAsync()
    {
        // The built-in engine gets the current options on every call, even when the external one
        // is chosen, so it is ready whenever the code falls back to it.
        _builtin.Threads = _settings.EngineThreads;
        _builtin.HashMb = _settings.EngineHashMb;
        _builtin.UseBook = _settings.UseBook;

        if (!_settings.UseExternalEngine || string.IsNullOrWhiteSpace(_settings.EnginePath))
        {
            DisposeExternal();
            LastError = null;
            Location = null;
            return _builtin;
        }
        string key = $"{_settings.EnginePath}|{_settings.EngineThreads}|{_settings.EngineHashMb}";
        if (_external is not null && key == _externalKey) return _external;
        // A caller that comes while this configuration is still starting shares that start.
        if (_starting is not null && key == _externalKey) { try { return await _starting; } catch { return _builtin; } }
        // Reached with no usable engine for this key, so any engine from an older configuration is
        // shut down first.
        DisposeExternal();

        // A configuration that already failed to start is not retried on every call;
        // the user has to change the settings first.
        if (key == _externalKey && LastError is not null) return _builtin;

        // The key is set before starting. That lets concurrent callers join _starting, and it lets
        // a failure be remembered against this exact configuration.
        _externalKey = key;
        try
        {
            // A problem from Describe is thrown here and handled by the catch block, so it is
            // recorded the same way as a failure to start.
            var location = Describe(_settings.EnginePath, out var problem);
            if (problem is not null) throw new InvalidOperationException(problem);
            Location = location;
            _starting = UciEngine.StartAsync(location!.ExePath, _settings.EngineThreads,
                _settings.EngineHashMb, location.EvalFile, "");
            _external = await _starting;
            LastError = null;
            return _external;
        }
        catch (Exception ex)
        {
            // With LastError set and the key kept, later calls with the same settings go straight
            // to the built-in engine and do not retry.
            LastError = ex.Message;
            Location = null;
            return _builtin;   // fall back rather than leave the client with no move
        }
        finally { _starting = null; }
    }

    /// <summary>Resolves <paramref name="path"/> (a folder or an exe) to the engine build for this CPU;
    /// <paramref name="problem"/> says why it can't be used, or is null when it can.</summary>
    public static EngineLocation? Describe(string path, out string? problem)
    {
        // The checks run in order: the path must resolve, the build must suit this CPU, and the
        // weights file must be found. The first failing check sets problem.
        var location = EngineLocator.Resolve(path, CpuFeatures.Current);
        if (location is null)
        {
            // Tells apart a path that exists but holds no matching exe from a path that does not
            // exist at all.
            problem = File.Exists(path) || Directory.Exists(path)
                ? $"在“{path}”下没有找到 Pikafish 程序（文件名含 pikafish 的 exe）。"
                : $"引擎路径不存在：{path}";
            return null;
        }

        if (!location.Supported)
        {
            problem = $"{Path.GetFileName(location.ExePath)} 是 {location.ArchDescription}，"
                    + $"本机 CPU（{CpuFeatures.Current.Describe()}）不支持。"
                    + "请把引擎路径设为解压后的目录，程序会自动挑选能运行的版本。";
            // The location is still returned so callers can show what was found, but the non-null
            // problem makes EnsureAsync refuse it.
            return location;
        }

        // A missing weights file only counts as a problem when the exe name contains "pikafish";
        // exes with other names pass with a null EvalFile.
        if (location.EvalFile is null
            && Path.GetFileName(location.ExePath).Contains("pikafish", StringComparison.OrdinalIgnoreCase))
        {
            problem = $"没有找到 NNUE 权重文件 pikafish.nnue（已在 {Path.GetDirectoryName(location.ExePath)} 及上级目录查找）。"
                    + "官方发布包里带有这个文件，请把它和 exe 解压在一起。";
            return location;
        }

        problem = null;
        return location;
    }

    /// <summary>
    /// Returns true only when it wrote a new path into the settings. A configured path that already
    /// exists, once surrounding quotes are trimmed, is left alone.
    /// </summary>
    public static bool AutoLocate(AppSettings settings)
    {
        string chosen = settings.EnginePath.Trim().Trim('"');
        if (chosen.Length > 0 && (File.Exists(chosen) || Directory.Exists(chosen))) return false;
        var found = EngineLocator.AutoDetect(CpuFeatures.Current);
        if (found is null) return false;
        settings.EnginePath = found.Value.Item1;
        return true;
    }

    /// <summary>
    /// Clearing the key and the error lets the next EnsureAsync retry a configuration that failed
    /// before.
    /// </summary>
    public void Reset()
    {
        DisposeExternal();
        _externalKey = "";
        LastError = null;
        Location = null;
    }

    /// <summary>Drops a broken Pikafish and says why (shown by the connection chip).</summary>
    public void MarkExternalFailed(string message)
    {
        // The key is kept while LastError is set, so EnsureAsync will not restart this
        // configuration until the settings change or Reset is called.
        DisposeExternal();
        LastError = message;
        Location = null;
    }

    private void DisposeExternal()
    {
        _external?.Dispose();
        _external = null;
    }

    /// <summary>
    /// Shuts down both the external engine and the built-in one. The host should not be used after
    /// this.
    /// </summary>
    public void Dispose()
    {
        DisposeExternal();
        _builtin.Dispose();
    }
}
