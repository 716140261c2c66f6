namespace Chess.Engine
{
    using System;
    using System.Collections.Generic;
    using Chess.Core;

    /// <summary>
    /// The search engine — alpha-beta (principal variation search) with iterative deepening,
    /// an aspiration window at the root, a transposition table, null-move pruning,
    /// late-move reductions, killer/history move ordering and a quiescence search.
    ///
    /// Only the transposition table is shared between searches and threads: killers, history
    /// and the move stack belong to each worker.
    ///
    /// <para>
    /// For <see cref="Threads"/> &gt; 1 the root is searched by Lazy SMP: the extra threads run
    /// the same iterative-deepening search over the shared transposition table, and the
    /// main thread additionally runs the aspiration logic and the time/depth control. Helper
    /// threads alternate between depth offsets 0 and 1 so they fill the table at a slightly
    /// shifted horizon. Each thread keeps its own killers/history/evaluation stack and its own
    /// PV table.
    /// </para>
    /// </summary>
    public sealed class SearchEngine
    {
        private readonly TranspositionTable _tt;
        private readonly List<SearchWorker> _workers = new List<SearchWorker>();

        /// <summary>number of search threads (threads beyond one run Lazy SMP helper searches)</summary>
        public int Threads { get; set; } = 1;

        /// <summary>the NNUE network used for evaluation; null = the override or default network</summary>
        public NnueNetwork Network { get; set; }

        /// <summary>the search-feature switches; null = <see cref="SearchFeatures.Default"/></summary>
        public SearchFeatures Features { get; set; } = null;

        /// <summary>
        /// The table's size is fixed here in megabytes; SetHashSize changes it later without
        /// re-creating the engine.
        /// </summary>
        public SearchEngine(int hashMb = 64)
        {
            _tt = new TranspositionTable(hashMb);
        }

        /// <summary>Resize the transposition table when the size changes.</summary>
        public void SetHashSize(int megabytes)
        {
            if (megabytes != _tt.Megabytes) _tt.Resize(megabytes);
        }

        // ===================================================================
        // Per-thread search state
        // ===================================================================

        /// <summary>Reset all persistent search state (per-game memory reset).</summary>
        public void Clear()
        {
            // Only this path clears the table and every worker's history; Begin merely scales the
            // history down per move, so without Clear the memory carries over between games.
            _tt.Clear();
            foreach (var w in _workers)
            {
                w.ClearHistory();
            }
        }

        // ===================================================================
        // Root search
        // ===================================================================

        /// <summary>
        /// Find the best move for the side to play, searching at most <paramref name="maxDepth"/>
        /// plies and until roughly <paramref name="timeLimitMs"/> milliseconds have elapsed.
        /// </summary>
        public SearchResult Search(Position position, int maxDepth,
                                   long timeLimitMs, System.Threading.CancellationToken token,
                                   Action<SearchInfo> onInfo = null, long maxNodes = 0)
        {
            var legal = position.LegalMoves();
            if (legal.Count == 0)
            {
                return new SearchResult(0, -EngineScore.Mate, 0, Array.Empty<int>(), 0, 0); // no legal move: lost
            }

            var shared = new SearchShared(_tt, token, timeLimitMs) { MaxNodes = maxNodes };
            // Bumping the age before any thread starts lets the table tell this search's entries
            // from those of earlier searches.
            _tt.Age++;

            int threadCount = Math.Clamp(Threads, 1, 256);
            // Workers are only ever added, never removed, so lowering Threads keeps the spare
            // workers and their history for later searches.
            while (_workers.Count < threadCount)
            {
                _workers.Add(new SearchWorker());
            }
            // The cap leaves a few plies of headroom below MaxPly for check extensions and
            // quiescence, which index the per-ply arrays past the nominal depth.
            maxDepth = Math.Clamp(maxDepth, 1, SearchWorker.MaxPly - 4);

            var helpers = new List<System.Threading.Thread>();
            for (int h = 1; h < threadCount; h++)
            {
                var worker = _workers[h];
                worker.Begin(position, shared, isMain: false, network: Network, features: Features ?? SearchFeatures.Default);
                // Odd helpers start one ply deeper than even ones (offset 1 vs 0), so with three
                // threads the helpers begin at depths 2 and 1.
                int offset = h & 1;
                // The explicit 16 MB stack covers the recursion of Node and Quiesce down to
                // MaxPly.
                var t = new System.Threading.Thread(() => worker.HelperLoop(maxDepth, offset), 16 * 1024 * 1024)
                {
                    IsBackground = true,
                    Name = $"Search {h}",
                };
                helpers.Add(t);
                t.Start();
            }

            var main = _workers[0];
            main.Begin(position, shared, isMain: true, network: Network, features: Features ?? SearchFeatures.Default);
            // The node count sums every worker's counter without locking, so it is approximate
            // while the helpers are still running.
            long NodeCount()
            {
                long n = 0;
                for (int i = 0; i < threadCount; i++) n += _workers[i].Nodes;
                return n;
            }
            if (maxNodes > 0)
            {
                // The summing delegate is installed only with a node budget; otherwise CheckTime
                // never needs a global count.
                shared.TotalNodes = NodeCount;
            }

            int bestMove = legal[0];
            int bestScore = 0;
            int completed = 0;
            int[] bestPv = { bestMove };

            for (int depth = 1; depth <= maxDepth; depth++)
            {
                // The aspiration window is used only once four plies have completed; earlier
                // scores swing too much for a narrow window to pay off.
                int? previous = (completed >= 4) ? bestScore : (int?)null; // score from the last finished ply
                int score = main.SearchRoot(depth, previous);
                if (shared.Stop)
                {
                    // An interrupted ply still yields a better root move if one beat alpha before
                    // the stop; its score is discarded and bestScore keeps the last finished ply.
                    if (main.RootBestMove != 0 && main.RootBestMove != bestMove) { bestMove = main.RootBestMove; bestPv = new[] { bestMove }; }
                    break;
                }

                if (main.RootBestMove != 0) bestMove = main.RootBestMove;
                bestScore = score;
                completed = depth;
                bestPv = main.RootPv(bestMove);
                onInfo?.Invoke(new SearchInfo(depth, score, NodeCount(), shared.Clock.ElapsedMilliseconds, bestPv));

                // With a single legal move, depth 2 is enough to report a score; deeper search
                // cannot change the move.
                if (legal.Count == 1 && depth >= 2) break;
                // Once a forced mate is found, deeper plies only
                // confirm it.
                if (Math.Abs(score) >= EngineScore.MateThreshold && depth >= 2) break; // a mate score
                // if we have already used half the time budget don't start another full ply
                if (shared.Clock.ElapsedMilliseconds * 2 > timeLimitMs) break;
            }

            // Helpers check only the shared stop flag, so it has to be raised before the joins or
            // they would run on to maxDepth.
            shared.Stop = true;
            foreach (var t in helpers) t.Join();
            return new SearchResult(bestMove, bestScore, completed, bestPv, NodeCount(), 0);
        }

        // ===================================================================
        // Evaluation entry point
        // ===================================================================

        /// <summary>
        /// Each calling thread gets its own worker and a 1 MB table, so concurrent QuiescenceScore
        /// calls never share search state with each other or with Search.
        /// </summary>
        [ThreadStatic] private static SearchWorker _qWorker;
        [ThreadStatic] private static SearchShared _qShared;

        /// <summary>
        /// Quiescence score of a position, using the same evaluation path as the main search.
        /// </summary>
        public static int QuiescenceScore(Position position)
        {
            _qWorker ??= new SearchWorker();
            // An unlimited time budget and an uncancellable token mean this quiescence search
            // never stops early.
            _qShared ??= new SearchShared(new TranspositionTable(1), System.Threading.CancellationToken.None, long.MaxValue);
            _qWorker.Begin(position, _qShared, isMain: false);
            return _qWorker.QuiesceRoot();
        }
    }
}
