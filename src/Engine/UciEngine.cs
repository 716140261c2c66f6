/*
 * Wraps an external UCI engine process. StartAsync launches it and runs the uci/isready handshake.
 * Every stdout line goes through OnLine, which completes any pending WaitForAsync matcher and
 * routes info and bestmove lines to the active SearchState. SearchAsync runs one search at a time
 * behind _gate, publishes its SearchState in _search, sends position and go, and then awaits Done.
 * Done is completed by ParseBestMove, or faulted by OnExited if the process dies. _lock guards
 * _waiter and _search, because output arrives on a separate thread.
 */
using Chess.Core;

namespace Chess.Engine;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// 外置 UCI 中国象棋引擎（如 Fairy-Stockfish）的封装。
/// 每次搜索通过 <c>position fen ... moves ...</c> 直接喂局面。
/// 一次只处理一个搜索（_gate 串行化），符合外置引擎的实际用法。
/// </summary>
public sealed class UciEngine : IChessEngine
{
    /// <summary>取 Windows 8.3 短路径名。</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetShortPathName(string longPath,
        System.Text.StringBuilder shortPath, int bufferLength);

    private readonly Process _process;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    /// <summary>
    /// Holds at most one pending line matcher, which is set and cleared by WaitForAsync.
    /// </summary>
    private (Func<string, bool> match, TaskCompletionSource<bool> tcs)? _waiter;
    /// <summary>
    /// Non-null only while SearchAsync is running. While it is null, "info string" lines are
    /// collected as startup messages instead.
    /// </summary>
    private SearchState? _search;

    /// <summary>引擎池里用来识别这个实例的键。</summary>
    internal string PoolKey { get; set; } = "";

    private UciEngine(Process process, string path)
    {
        _process = process;
        Path = path;
        // Stays the file name until the engine sends an "id name" line.
        Name = System.IO.Path.GetFileNameWithoutExtension(path);
    }

    public string Path { get; }
    public string Name { get; private set; }
    public string? Author { get; private set; }

    /// <summary>没有搜索进行时收到的 info string 行（引擎启动期的诊断输出），最多 50 条。</summary>
    public List<string> StartupMessages { get; } = [];

    /// <summary>
    /// 启动并完成 uci/isready 握手。超时则抛出异常（附带引擎的诊断输出）。
    /// </summary>
    public static async Task<UciEngine> StartAsync(string path, int threads, int hashMb, string? evalFile = null, string arguments = "")
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"找不到引擎文件：{path}");

        // This directory is the engine's working directory, and also the base for a relative
        // EvalFile path.
        string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;

        // Standard input is written as UTF-8 with no byte-order mark, so no extra bytes come
        // before the first command.
        var psi = new ProcessStartInfo(path, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = directory,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };

        // EnableRaisingEvents is needed for the Exited handler to run.
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var engine = new UciEngine(process, path);

        // The handlers are attached before Start so that no early output is lost.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is { } line)
                engine.OnLine(line);
        };
        // stderr 读出后丢弃，避免缓冲区写满卡住引擎。
        process.ErrorDataReceived += (_, _) => { };
        process.Exited += (_, _) => engine.OnExited();

        if (!process.Start())
            throw new InvalidOperationException("引擎进程启动失败。");
        // AutoFlush makes each command reach the engine as soon as it is written.
        process.StandardInput.AutoFlush = true;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            engine.Send("uci");
            if (!await engine.WaitForAsync(l => l.Trim() == "uciok", 10000))
                throw new InvalidOperationException("引擎没有响应 uci 命令（不是 UCI 协议引擎？）。");

            if (!string.IsNullOrEmpty(evalFile))
                // 非 ASCII 路径换成引擎能打开的形式。
                engine.Send("setoption name EvalFile value " + EvalFileArgument(evalFile, directory));
            if (threads > 0) engine.Send($"setoption name Threads value {threads}");
            if (hashMb > 0) engine.Send($"setoption name Hash value {hashMb}");
            engine.Send("isready");
            if (!await engine.WaitForAsync(l => l.Trim() == "readyok", 30000))
            {
                // 失败原因几乎都在启动期的诊断输出里。
                string detail = engine.StartupMessages.Count == 0
                    ? ""
                    : "\n" + string.Join("\n", engine.StartupMessages.TakeLast(5));
                throw new InvalidOperationException("引擎初始化失败或超时（多半是 NNUE 权重文件没加载成功）。" + detail);
            }
        }
        catch
        {
            // Disposing here sends quit or kills the process, so a failed handshake does not leave
            // a process running.
            engine.Dispose();
            throw;
        }

        return engine;
    }

    public void NewGame()
    {
        if (!_disposed)
            Send("ucinewgame");
    }

    /// <summary>
    /// 把 <paramref name="evalFile"/> 交给 setoption EvalFile 时使用的形式。
    /// 依次尝试：纯 ASCII 路径原样使用；其次相对工作目录的 ASCII 相对路径；
    /// 再次 Windows 8.3 短路径名（若为 ASCII）；都不行则原样返回。
    /// </summary>
    public static string EvalFileArgument(string evalFile, string workingDirectory)
    {
        bool Ascii(string s) => s.All(f => f < 128);

        if (Ascii(evalFile))
            return evalFile;

        string relative;
        try
        {
            // This throws ArgumentException for paths it cannot relate, and that case falls
            // through to the short-name attempt.
            relative = System.IO.Path.GetRelativePath(workingDirectory, evalFile);
            if (Ascii(relative) && !System.IO.Path.IsPathRooted(relative))
                return relative;
        }
        catch (ArgumentException) { }

        var sb = new StringBuilder(1024);
        // GetShortPathName returns 0 on failure, or the needed size when the buffer is too small.
        // Only a result shorter than the capacity means the buffer holds the full name.
        int got = GetShortPathName(evalFile, sb, sb.Capacity);
        // 短路径名可用且为 ASCII
        if (got > 0 && got < sb.Capacity && Ascii(sb.ToString()))
            return sb.ToString();

        return evalFile;   // 找不到 ASCII 形式，原样交给引擎
    }

    /// <summary>单次搜索（经 _gate 串行化）。取消 token 时向引擎发送 stop。</summary>
    public async Task<SearchResult> SearchAsync(Position position, SearchLimits limits, CancellationToken token, Action<SearchInfo>? onInfo)
    {
        // The gate is awaited without the token, so a cancelled caller still waits its turn. The
        // token is used only to send stop.
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            if (_disposed || _process.HasExited)
                throw new InvalidOperationException("引擎进程已退出。");

            // The search works on a clone, so the caller may change its own position while the
            // search runs.
            var clone = position.Clone();
            var history = clone.MoveHistory();

            string posCommand = "position fen " + clone.InitialFen;
            if (history.Count > 0)
                posCommand += " moves " + string.Join(' ', history.Select(Notation.ToIccs));

            var state = new SearchState
            {
                Root = clone,
                OnInfo = onInfo,
            };
            // _search is set before any command is sent, so the engine's first replies are already
            // routed to this search.
            lock (_lock) _search = state;

            // isready -> position（ucinewgame 由 NewGame 预发）
            Send("isready");
            Send(posCommand);

            // The limits combine. Depth 10 with TimeMs 2000 gives "go depth 10 movetime 2000", and
            // all zero limits give a bare "go".
            string goCommand = "go";
            if (limits.Depth > 0) goCommand += $" depth {limits.Depth}";
            if (limits.TimeMs > 0) goCommand += $" movetime {limits.TimeMs}";
            if (limits.Nodes > 0) goCommand += $" nodes {limits.Nodes}";
            if (limits.IsInfinite) goCommand += " infinite";
            Send(goCommand);

            // Cancelling sends stop. The engine's following bestmove line then completes Done
            // through ParseBestMove, and the registration is removed once the search ends.
            using (token.Register(() => Send("stop")))
            {
                return await state.Done.Task;
            }
        }
        finally
        {
            // Clearing _search makes later lines that are not startup "info string" messages be
            // ignored, and lets startup messages be collected again.
            lock (_lock) _search = null;
            _gate.Release();
        }
    }

    /// <summary>
    /// Write errors and an exited process are ignored. A search already under way learns of a dead
    /// engine through OnExited instead.
    /// </summary>
    private void Send(string line)
    {
        try
        {
            if (_process.HasExited) return;
            _process.StandardInput.WriteLine(line);
        }
        catch (IOException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Returns true only if a matching line arrives before the timeout. An exit during the wait
    /// completes it with false.
    /// </summary>
    private async Task<bool> WaitForAsync(Func<string, bool> match, int timeoutMs)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock) _waiter = (match, tcs);

        var delay = Task.Delay(timeoutMs);
        var completed = await Task.WhenAny(tcs.Task, delay);
        lock (_lock) _waiter = null;
        return completed == tcs.Task && tcs.Task.Result;
    }

    /// <summary>
    /// Runs on the output-reading thread. Both fields are read under the lock, and the matcher and
    /// parsers then run outside it.
    /// </summary>
    private void OnLine(string line)
    {
        if (line.StartsWith("id name ", StringComparison.Ordinal))
            Name = line[8..].Trim();
        else if (line.StartsWith("id author ", StringComparison.Ordinal))
            Author = line[10..].Trim();
        (Func<string, bool> match, TaskCompletionSource<bool> tcs )? waiter;
        SearchState? search;
        lock (_lock)
        {
            waiter = _waiter;
            search = _search;
            // At most 50 startup messages are kept, and later ones are dropped.
            if (search == null && line.StartsWith("info string ", StringComparison.Ordinal) && StartupMessages.Count < 50)
                StartupMessages.Add(line[12..].Trim());
        }

        // Every line is tested against a pending matcher, including lines that arrive during a
        // search.
        if (waiter is { } w && w.match(line))
            w.tcs.TrySetResult(true);

        if (search == null) return;

        if (line.StartsWith("info ", StringComparison.Ordinal))
            ParseInfo(search, line);
        else if (line.StartsWith("bestmove", StringComparison.Ordinal))
            ParseBestMove(search, line);
    }

    /// <summary>
    /// Releases a handshake wait with false and faults a running search, so neither waits forever.
    /// </summary>
    private void OnExited()
    {
        SearchState? search;
        lock (_lock)
        {
            search = _search;
            if (_waiter is { } waiter)
                waiter.tcs.TrySetResult(false);
        }

        if (search != null)
            search.Done.TrySetException(new InvalidOperationException("引擎进程意外退出。"));
    }

    private static void ParseInfo(SearchState s, string line)
    {
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int depth = 0, score = 0;
        long nodes = 0;
        bool hasScore = false;
        int[]? pv = null;

        // Starts at index 1 to skip "info". Tokens that have no case, such as "seldepth" or its
        // number, are passed over one at a time.
        for (int i = 1; i < tokens.Length; i++)
        {
            switch (tokens[i])
            {
                case "depth" when i + 1 < tokens.Length:
                    int.TryParse(tokens[++i], out depth);
                    break;
                case "nodes" when i + 1 < tokens.Length:
                    long.TryParse(tokens[++i], out nodes);
                    break;
                case "multipv" when i + 1 < tokens.Length:
                    if (tokens[++i] != "1") return; // 只关心第一行
                    break;
                // A mate distance in moves becomes a ply-adjusted score. "mate 3" gives Mate - 5
                // and "mate -2" gives -Mate + 4, while "cp" values pass through unchanged.
                case "score" when i + 2 < tokens.Length:
                    if (int.TryParse(tokens[i + 2], out int v))
                    {
                        hasScore = true;
                        score = tokens[i + 1] switch
                        {
                            "mate" => v > 0 ? EngineScore.Mate - (2 * v - 1) : -EngineScore.Mate + (2 * -v),
                            _ => v,
                        };
                    }
                    i += 2;
                    break;
                // Everything after "pv" is taken as moves, and the loop then ends.
                case "pv":
                    pv = ParsePv(s.Root, tokens.Skip(i + 1));
                    i = tokens.Length;
                    break;
                case "string":
                    // Fairy-Stockfish 把 NNUE 加载进度等诊断信息也用 info 行发送，
                    // 这些不是搜索结果，必须过滤掉，否则会被误当成搜索信息显示在界面上。
                    return;
            }
        }

        // Lines without a score or without at least one legal pv move do not replace Last and are
        // not reported.
        if (!hasScore || pv == null || pv.Length == 0) return;
        var info = new SearchInfo(depth, score, nodes, s.Clock.ElapsedMilliseconds, pv);
        s.Last = info;
        s.OnInfo?.Invoke(info);
    }

    /// <summary>
    /// Moves are replayed on a clone, and parsing stops at the first token that does not parse or
    /// is illegal, so only a legal prefix is returned.
    /// </summary>
    private static int[] ParsePv(Position root, IEnumerable<string> tokens)
    {
        var clone = root.Clone();
        var moves = new List<int>();
        foreach (var token in tokens)
        {
            int move = Notation.ParseIccs(token);
            if (move == 0) break;
            if (!clone.IsLegal(move)) break;
            clone.MakeMove(move);
            moves.Add(move);
        }
        return moves.ToArray();
    }

    private static void ParseBestMove(SearchState s, string line)
    {
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int best = tokens.Length > 1 ? Notation.ParseIccs(tokens[1]) : 0;

        // 若外置引擎对局面/FEN 的理解有微小差异，bestmove 可能非法——这里防御性验证。
        if (best != 0 && !s.Root.IsLegal(best)) best = 0;

        var info = s.Last;
        // The last reported pv is reused if it starts with the best move. Otherwise the pv is just
        // the best move, or empty when there is none.
        int[] pv = info?.Pv is { Length: > 0 } p && p[0] == best ? p
                 : best != 0 ? [best]
                 : [];
        int score = info?.Score ?? 0;
        // 搜索没有给出可用着法（少数引擎在绝杀时会返回 (none)）：
        // 若局面上实际无子可动，则补全为杀棋评分，避免后续当作和棋。
        if (best == 0 && !s.Root.HasLegalMove())
            score = -EngineScore.Mate;
        s.Done.TrySetResult(new SearchResult(best, score, info?.Depth ?? 0, pv, info?.Nodes ?? 0, 0));
    }

    private bool _disposed;

    /// <summary>
    /// Asks the engine to quit, kills its process tree after one second without exit, and ignores
    /// errors from an already-dead process.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (!_process.HasExited)
            {
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(1000))
                    _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        _process.Dispose();
    }

    /// <summary>
    /// Clock starts when the state is created, so the elapsed times in info lines count from the
    /// start of the search.
    /// </summary>
    private sealed class SearchState
    {
        public required Position Root;
        public required Action<SearchInfo>? OnInfo;
        public SearchInfo? Last;
        public readonly TaskCompletionSource<SearchResult> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly Stopwatch Clock = Stopwatch.StartNew();
    }
}
