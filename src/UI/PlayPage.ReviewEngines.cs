/*
 * Grades played moves by evaluating the position after each one, in parallel, on either the
 * built-in engine or pooled external UCI engines. StartReview selects the unevaluated curve nodes
 * and replays each one from the game's start FEN. It splits the jobs round-robin among workers and
 * runs them on background tasks. The stored CancellationTokenSource marks a review as running and
 * lets a change of game cancel it. External engines are borrowed from a pool keyed by executable,
 * eval file, threads and hash. They are returned after a finished review and disposed after a
 * cancelled one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Chess.Book;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

/// <summary>对弈页的复盘审核。</summary>
internal sealed partial class PlayPage
{
    private bool Reviewing => _reviewCts != null;

    /// <summary>着法评级的显示颜色。</summary>
    internal static Color GradeColor(MoveGrade grade) => grade switch
    {
        MoveGrade.Official => Color.FromArgb(202, 138, 4),
        MoveGrade.Excellent => Color.FromArgb(22, 163, 74),
        MoveGrade.Good => Color.FromArgb(37, 99, 235),
        MoveGrade.Fair => Color.FromArgb(234, 88, 12),
        _ => Color.FromArgb(220, 38, 38)
    };

    /// <summary>网络对局还没结束时不审核。</summary>
    private bool ReviewBlockedByNet => _net != null && !_netFinished;

    private void SyncReviewGame()
    {
        // The cache is tied to the Game object. Replacing _game, as NetApplyAdjust does, cancels
        // the running review and clears its evaluations and grades.
        if (ReferenceEquals(_reviewGame, _game))
        {
            return;
        }

        CancelReview();
        _reviewGame = _game;
        _reviewEval.Clear();
        _grades.Clear();
    }

    /// <summary>取消审核，丢弃之后到的分析结果（局面再变化 / 离开页面 / 开局）。</summary>
    private void CancelReview()
    {
        // The field is cleared at once so Reviewing turns false; tasks already running keep their
        // own token and see the cancellation through it.
        _reviewCts?.Cancel();
        _reviewCts = null;
    }

    /// <summary>
    /// 启动审核：<paramref name="line"/> 为空时审核整条曲线上的着法，指定时只评这几步；
    /// <paramref name="quick"/> 时缩短每步的用时。已经评估过的节点跳过。
    /// </summary>
    private void StartReview(IReadOnlyList<MoveNode>? line = null, bool quick = false)
    {
        SyncReviewGame();
        // No review starts while one is running, during preview, in the lobby, or while a network
        // game is in progress; the curve is still redrawn.
        if (Reviewing || _previewPos != null || InLobby || ReviewBlockedByNet)
        {
            UpdateCurve();
            return;
        }

        // 只重算这盘线上没有评估过的局面（一般只有新下的那一着）。
        var nodes = (line ?? _curveNodes).Where(n => !_reviewEval.ContainsKey(n)).ToList();
        if (nodes.Count == 0)
        {
            UpdateCurve();
            return;
        }

        // 从开局顺推到每个节点，得到走完这一着后的局面。
        var jobs = new List<(MoveNode Node, Position After)>();
        foreach (var target in nodes)
        {
            var path = new Stack<MoveNode>();
            // Walks from the target up to the root onto a stack. A Stack enumerates in pop order,
            // so the moves are replayed from the first move to the target.
            for (var cur = target; cur.Parent != null; cur = cur.Parent)
            {
                path.Push(cur);
            }

            var pos = new Position(_game.StartFen);
            var ok = true;
            foreach (var node in path)
            {
                // Every move on the path must succeed; a node whose replay fails at any move is
                // left out of the jobs.
                ok &= pos.MakeMove(node.Move);
            }

            if (ok)
            {
                jobs.Add((target, pos));
            }
        }

        if (jobs.Count == 0)
        {
            UpdateCurve();
            return;
        }

        var cts = new CancellationTokenSource();
        _reviewCts = cts;
        _reviewDone = 0;
        _reviewTotal = jobs.Count;
        var game = _game;
        var (location, threadsEach, hash) = ReviewEngineSetup();
        var workers = Math.Min(jobs.Count, ReviewWorkers);
        var budget = location != null ? ReviewMsPikafish : ReviewMsBuiltin;  // 内建引擎按固定用时
        // Quick mode spreads QuickBudgetMs over the jobs each worker handles. For example, 4
        // workers and 8 jobs give each job QuickBudgetMs/2, kept within QuickMinMs and the full
        // budget.
        var ms = quick ? Math.Clamp(QuickBudgetMs * workers / jobs.Count, QuickMinMs, budget) : budget;
        _reviewEngine = location != null ? "Pikafish" : "AZ引擎（全力）";
        UpdateCurve();

        // 把 jobs 轮流分成 workers 段，各段同时评。
        var chunks = Enumerable.Range(0, workers)
            .Select(k => jobs.Where((_, i) => i % workers == k).ToList()).ToList();
        _ = Task.Run(async () =>
        {
            var engines = new UciEngine?[workers];
            try
            {
                if (location != null)
                {
                    // Engines are acquired one at a time. A failed start leaves that worker's slot
                    // null, and the null is passed on to Review.
                    for (var k = 0; k < workers; k++)
                    {
                        try
                        {
                            engines[k] = await AcquireReviewEngine(location, threadsEach, hash);
                        }
                        catch (InvalidOperationException)
                        {
                            engines[k] = null;
                        }
                    }
                }

                await Task.WhenAll(chunks.Select((chunk, k) => Task.Run(() => Review(game, engines[k], chunk, ms, cts.Token))));
            }
            finally
            {
                // The finally block runs even if a Review task throws, so every acquired engine is
                // either pooled again or disposed.
                foreach (var engine in engines)
                {
                    if (engine == null)
                    {
                        continue;
                    }

                    if (cts.IsCancellationRequested)
                    {
                        engine.Dispose();  // 中断了：不放回池里
                    }
                    else
                    {
                        ReleaseReviewEngine(engine);
                    }
                }
            }
        });
    }

    private int ReviewWorkers => Math.Clamp(_settings.EngineThreads, 1, MaxReviewWorkers);

    /// <summary>外部引擎的位置（没有或不可用时为空），以及每路审核引擎的线程数和哈希大小。</summary>
    private (EngineLocation? Location, int ThreadsEach, int Hash) ReviewEngineSetup()
    {
        // An external engine is used only when a path is set and Describe reports no error.
        var location = string.IsNullOrWhiteSpace(_settings.EnginePath) ? null
            : EngineHost.Describe(_settings.EnginePath, out var error) is { } described && error == null ? described : null;
        // Threads are divided by ReviewWorkers, not by the worker count actually used, with at
        // least 1 each; for example, 8 threads and 4 review workers give 2 threads per engine. The
        // hash is fixed at 32.
        return (location, Math.Max(1, Math.Max(1, _settings.EngineThreads) / ReviewWorkers), 32);
    }

    private static string PoolKey(EngineLocation location, int threads, int hash)
        => $"{location.ExePath}|{location.EvalFile}|{threads}|{hash}";

    private async Task<UciEngine> AcquireReviewEngine(EngineLocation location, int threads, int hash)
    {
        var key = PoolKey(location, threads, hash);
        // The pool and its key are shared by background tasks, so they are read and changed only
        // under this lock.
        lock (_reviewPool)
        {
            if (_reviewPoolKey != key)
            {
                DisposeReviewPool(key);  // 引擎参数变了：旧池作废
            }
            else if (_reviewPool.Count > 0)
            {
                var reused = _reviewPool[^1];
                _reviewPool.RemoveAt(_reviewPool.Count - 1);
                reused.NewGame();  // 借出前开新局，清掉上一盘的状态
                return reused;
            }
        }
        // Starting an engine is awaited outside the lock, because C# does not allow await inside a
        // lock statement.
        var fresh = await UciEngine.StartAsync(location.ExePath, threads, hash, location.EvalFile);
        fresh.PoolKey = key;
        return fresh;
    }

    private void ReleaseReviewEngine(UciEngine engine)
    {
        lock (_reviewPool)
        {
            // An engine goes back to the pool only if the page is not disposed, the pool is below
            // MaxReviewWorkers, and its key still matches; otherwise it is disposed.
            if (!IsDisposed && _reviewPool.Count < MaxReviewWorkers && _reviewPoolKey == engine.PoolKey)
            {
                _reviewPool.Add(engine);
                return;
            }
        }
        engine.Dispose();
    }

    /// <summary>
    /// Disposes every pooled engine and records the key the pool accepts from now on.
    /// </summary>
    private void DisposeReviewPool(string key = "")
    {
        foreach (var engine in _reviewPool)
        {
            engine.Dispose();
        }
        _reviewPool.Clear();
        _reviewPoolKey = key;
    }
}
