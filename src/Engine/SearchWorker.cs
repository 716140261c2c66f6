namespace Chess.Engine
{
    using System;
    using System.Runtime.CompilerServices;
    using Chess.Core;

    /// <summary>
    /// State shared by every thread of one search: the transposition table, the clock and the
    /// stop flag. Each worker thread owns a private <see cref="SearchWorker"/> (killers,
    /// history, evaluation stack, PV table) so the searches only interact through the shared
    /// table — the defining property of Lazy SMP.
    /// </summary>
    internal sealed class SearchShared
    {
        public readonly TranspositionTable Tt;
        public readonly System.Threading.CancellationToken Token;
        public readonly long TimeLimitMs;
        public readonly System.Diagnostics.Stopwatch Clock;
        /// <summary>
        /// Volatile so that helper threads see the main thread's stop without a lock.
        /// </summary>
        public volatile bool Stop;
        public long MaxNodes;   // 0 = unlimited
        /// <summary>
        /// Set only when MaxNodes &gt; 0; otherwise CheckTime falls back to the worker's own node
        /// count.
        /// </summary>
        public Func<long> TotalNodes;

        public SearchShared(TranspositionTable tt, System.Threading.CancellationToken token, long timeLimitMs)
        {
            Tt = tt;
            Token = token;
            TimeLimitMs = timeLimitMs;
            Clock = System.Diagnostics.Stopwatch.StartNew();
        }
    }

    /// <summary>
    /// One thread's search state: a private position copy, a private NNUE accumulator stack,
    /// private killers / history / evaluation stack and a private PV table. A worker is reused
    /// across moves (killers are cleared and the history is scaled down every move).
    /// </summary>
    internal sealed partial class SearchWorker
    {
        public const int MaxPly = 64;
        private const int Mate = EngineScore.Mate;
        private const int MateThreshold = EngineScore.MateThreshold;
        private const int Infinity = 32000;

        /// <summary>lazy-eval margin (in <see cref="Infinity"/> score units)</summary>
        private const int LazyMargin = 400;

        private const int EvalCacheSize = 65536;
        private const int PieceSquares = 1350; // 15 piece codes x 90 squares

        /// <summary>two killer moves per ply</summary>
        private readonly int[,] _killers = new int[MaxPly + 2, 2];
        private readonly int[] _history = new int[Sq.Count * Sq.Count];
        private readonly int[][] _moves = new int[MaxPly + 2][];
        private readonly int[][] _scores = new int[MaxPly + 2][];
        private readonly int[,] _pv = new int[MaxPly + 2, MaxPly + 2];
        private readonly int[] _pvLength = new int[MaxPly + 2];
        private readonly int[][] _quietsTried = new int[MaxPly + 2][];
        private readonly int[] _evalStack = new int[MaxPly + 4];
        private readonly int[] _moveStack = new int[MaxPly + 4];
        private readonly sbyte[] _pieceStack = new sbyte[MaxPly + 4];
        /// <summary>
        /// Zero means nothing is excluded at that ply; a nonzero entry also turns off the table
        /// probe and store at that ply.
        /// </summary>
        private readonly int[] _excluded = new int[MaxPly + 4]; // verification search: the singular move to skip at its ply
        private readonly int[] _counter = new int[PieceSquares]; // [piece+7][to] of the last move
        /// <summary>
        /// 1350 x 1350 shorts, indexed [previous piece-square][this piece-square], is about 3.6 MB,
        /// so it is allocated only once a search runs with ContHist on.
        /// </summary>
        private short[] _cont; // continuation history, allocated when ContHist is on

        private SearchFeatures _features = new SearchFeatures();
        private SearchShared _shared;

        private bool _isMain;

        private Position _pos = new Position();
        public long Nodes;
        public int RootBestMove; // best move found at the root in the last completed depth
        private NnueNetwork _net;
        private NnueStack _nnue;          // per-worker NNUE accumulator stack (null = classical eval/search)

        /// <summary>
        /// A key of 0 marks an empty slot; a position whose hash is exactly 0 therefore also reads
        /// as cached, with value 0.
        /// </summary>
        private readonly ulong[] _evalKeys = new ulong[EvalCacheSize];   // Zobrist key; 0 = empty slot
        private readonly int[] _evalValues = new int[EvalCacheSize];

        public SearchWorker()
        {
            for (int i = 0; i < _moves.Length; i++)
            {
                // 256 slots per ply bound the number of moves GenerateMoves may write for one
                // position.
                _moves[i] = new int[Position.MaxMoves];
                _scores[i] = new int[Position.MaxMoves];
                _quietsTried[i] = new int[Position.MaxMoves];
            }
        }

        /// <summary>
        /// Row and column 0 stay 0, since ln(1)=0 makes them 0 anyway; for example d=8, m=8 gives
        /// (int)(0.5 + 2.079*2.079/2.1) = 2.
        /// </summary>
        private static int[,] BuildLmr()
        {
            var t = new int[MaxPly, MaxPly];
            for (int d = 1; d < MaxPly; d++)
            {
                for (int m = 1; m < MaxPly; m++)
                {
                    // 0.5 + ln(d)*ln(m)/2.1
                    t[d, m] = (int)(0.5 + Math.Log(d) * Math.Log(m) / 2.1);
                }
            }
            return t;
        }

        // piece values indexed by piece type
        private static readonly int[] MvvValue = { 0, 1000, 20, 20, 40, 90, 45, 10 };
        private static readonly int[] SeeValue = { 0, 10000, 200, 200, 400, 900, 450, 100 };
        private static readonly int[] FutilityMargin = { 0, 130, 240, 360 };
        private static readonly int[,] Lmr = BuildLmr();

        // ===================================================================
        // search control
        // ===================================================================

        /// <summary>
        /// Clear the history, counter-move and continuation-history tables.
        /// </summary>
        public void ClearHistory()
        {
            Array.Clear(_history);
            Array.Clear(_counter);
            if (_cont != null) Array.Clear(_cont);
        }

        /// <summary>piece-square key (piece offset by 7) for the counter-move and continuation tables</summary>
        private static int PieceSquare(sbyte piece, int sq) => (piece + 7) * Sq.Count + sq;

        /// <summary>
        /// Prepare this worker for a new search. <paramref name="network"/> selects the NNUE network
        /// (null = the override or default network; classical evaluation when NNUE is switched off).
        /// Switching networks re-creates the stack and drops the evaluation cache; otherwise the
        /// accumulator is recomputed once.
        /// </summary>
        public void Begin(Position root, SearchShared shared, bool isMain, NnueNetwork network = null, SearchFeatures features = null)
        {
            _features = features ?? SearchFeatures.Default;
            // Once allocated, the continuation table is kept even if a later search turns ContHist
            // off; QuietHistory and UpdateQuietStats check the flag as well.
            if (_features.ContHist && _cont == null) _cont = new short[PieceSquares * PieceSquares];

            // A search interrupted inside a singular verification can return before resetting its
            // entry, so stale exclusions are wiped here.
            Array.Clear(_excluded); // no stale move is excluded at the start of a new search
            _pos = root.Clone();
            _shared = shared;
            _isMain = isMain;
            // NNUE switched off forces the classical evaluation
            NnueNetwork net = SearchOptions.Nnue ? (network ?? SearchOptions.NetworkOverride ?? NnueNetwork.Default) : null;
            // Cached evaluations belong to one evaluator, so the cache is wiped only when the
            // network (or classical vs NNUE) changes.
            if (!ReferenceEquals(net, _net))
            {
                _net = net;
                _nnue = net != null ? new NnueStack(net, MaxPly + 8) : null;
                Array.Clear(_evalKeys);
            }
            _nnue?.Reset(_pos);
            Nodes = 0;
            RootBestMove = 0;
            Array.Clear(_killers);
            // Integer division by 4 pulls every entry toward 0, so old move statistics fade after
            // a few moves.
            for (int i = 0; i < _history.Length; i++) _history[i] /= 4; // keep a little memory between moves
        }

        /// <summary>
        /// A Lazy-SMP helper: it searches the shared position with its own killers/history and a
        /// slightly shifted iterative-deepening schedule (its own depth offset, no aspiration
        /// window). Helpers do no time accounting — the main thread owns that and stops them
        /// through the shared stop flag.
        /// </summary>
        public void HelperLoop(int maxDepth, int offset)
        {
            // Helpers get no aspiration window and no per-depth result; their only output is what
            // they store in the shared table.
            int depth = 1 + offset;
            while (depth <= maxDepth && !_shared.Stop)
            {
                SearchRoot(depth, null);
                depth++;
            }
        }

        public int SearchRoot(int depth, int? previous)
        {
            RootBestMove = 0;
            // aspiration windows around the previous iteration's score keep the hit rate high
            if (SearchOptions.Aspiration && previous != null && Math.Abs(previous.Value) < MateThreshold)
            {
                int score = previous.Value;
                // On a fail the window edge moves by delta and delta doubles: 25, 50, 100 ... Past
                // 1000 the window opens to full width so re-searches stop.
                int delta = _features.AspSmall ? 25 : 40;
                int alpha = Math.Max(-Infinity, score - delta);
                int beta = Math.Min(Infinity, score + delta);
                while (true)
                {
                    int v = Node(depth, alpha, beta, ply: 0, false);
                    // A stopped search returns a partial score that the caller discards.
                    if (_shared.Stop) return v;
                    if (v <= alpha) alpha = Math.Max(-Infinity, alpha - delta);
                    else if (v >= beta) beta = Math.Min(Infinity, beta + delta);
                    else return v;
                    delta *= 2;
                    if (delta > 1000) { alpha = -Infinity; beta = Infinity; }
                }
            }
            return Node(depth, -Infinity, Infinity, ply: 0, allowNull: false);
        }

        /// <summary>The principal variation as computed by the last search on this worker.</summary>
        public int[] RootPv(int bestMove)
        {
            // A PV whose first move is not the chosen best move, such as after an interrupted ply,
            // is replaced by just that move.
            if (_pvLength[0] <= 0 || _pv[0, 0] != bestMove) return new[] { bestMove };
            return Enumerable.Range(0, _pvLength[0]).Select(i => _pv[0, i]).ToArray();
        }

        /// <summary>Quiescence score from the root of the worker's position.</summary>
        public int QuiesceRoot() => Quiesce(-Infinity, Infinity, 0);

        private void CheckTime()
        {
            // Only the main worker calls this; helpers learn of the stop through the shared flag.
            if (_shared.Token.IsCancellationRequested || _shared.Clock.ElapsedMilliseconds >= _shared.TimeLimitMs)
            {
                _shared.Stop = true;
                return;
            }
            if (_shared.MaxNodes > 0 && (_shared.TotalNodes?.Invoke() ?? Nodes) >= _shared.MaxNodes) _shared.Stop = true;
        }

        // ===================================================================
        // main recursive search
        // ===================================================================

        private int Node(int depth, int alpha, int beta, int ply, bool allowNull)
        {
            _pvLength[ply] = ply;
            // The clock is read once every 2048 nodes to keep timing checks cheap.
            if ((++Nodes & 2047) == 0 && _isMain) CheckTime();
            if (_shared.Stop) return 0;

            bool pvNode = beta - alpha > 1;

            // Draw / mate-distance pruning and repetition detection.
            if (ply > 0)
            {
                var verdict = _pos.CheckRepetition(1, out _);
                // A repetition decided for one side scores ±(10000 - ply), below the mate range,
                // so a shorter path to the same verdict is preferred.
                if (verdict == RepetitionVerdict.SideToMoveWins) return EngineScore.Ban - ply;
                if (verdict == RepetitionVerdict.SideToMoveLoses) return -EngineScore.Ban + ply;
                if (verdict == RepetitionVerdict.Draw) return 0;
                if (_pos.HalfmoveClock >= 120) return 0;

                // Mate-distance pruning: no score from here can beat a mate already found nearer
                // the root, so the window is narrowed to what is still reachable.
                alpha = Math.Max(alpha, -Mate + ply);
                beta = Math.Min(beta, Mate - ply - 1);
                if (alpha >= beta) return alpha;
            }

            var ttMove = 0;
            bool inCheck = ply == 0 ? _pos.InCheck : _pos.LastMoveGaveCheck;

            // A check extension, capped near MaxPly so the per-ply arrays are never overrun.
            if (inCheck && ply < MaxPly - 2) depth++;

            if (depth <= 0 || ply >= MaxPly - 2) return Quiesce(alpha, beta, ply);

            // transposition table probe (flags: 1 = exact, 2 = lower bound, 3 = upper bound)
            int excluded = _excluded[ply];
            TtEntry entry = default;
            // While a move is excluded the stored entry describes the full node, so the probe is
            // skipped and the hash move is not taken from it.
            bool ttHit = excluded == 0 && _shared.Tt.Probe(_pos.Hash, out entry);
            if (ttHit)
            {
                ttMove = entry.Move;
                // Cutoffs from the table are taken only at non-PV nodes away from the root, so the
                // root always searches and sets RootBestMove.
                if (ply > 0 && !pvNode && entry.Depth >= depth)
                {
                    int score = FromTt(entry.Score, ply);
                    if (entry.Flag == TranspositionTable.FlagExact) return score;
                    if (entry.Flag == TranspositionTable.FlagLower && score >= beta) return score;
                    if (entry.Flag == TranspositionTable.FlagUpper && score <= alpha) return score;
                }
            }

            // Static evaluation (used by several pruning techniques)
            int eval = inCheck ? -Infinity : Evaluate();
            _evalStack[ply] = eval;
            bool improving = _features.Improving && !inCheck && ply >= 2 && _evalStack[ply - 2] != -Infinity && eval > _evalStack[ply - 2];

            // Internal Iterative Reduction: no hash move to drive the ordering, so search less.
            if (_features.Iir && depth >= 4 && ttMove == 0 && excluded == 0) depth--;

            // --- internal search pruning before the move loop ---
            if (!pvNode && !inCheck && excluded == 0 && Math.Abs(beta) < MateThreshold)
            {
                // Reverse futility pruning: if we are already way ahead of beta by the static
                // evaluation, assume the search would fail high.
                if (SearchOptions.ReverseFutility)
                {
                    int maxDepth = _features.RfpDeep ? 7 : 4;
                    // Depth 3, not improving: a cut needs eval >= beta + 330; when improving, eval
                    // >= beta + 220 is enough.
                    if (depth <= maxDepth && eval - 110 * (depth - (improving ? 1 : 0)) >= beta) return eval;
                }

                // Razoring.
                if (_features.Razor && depth <= 2 && eval + 300 * depth < alpha)
                {
                    int v = Quiesce(alpha - 1, alpha, ply);
                    if (_shared.Stop) return 0;
                    if (v < alpha) return v;
                }

                // Null-move pruning.
                // R scales with depth (and with the eval margin over beta when NullDyn is on).
                if (SearchOptions.NullMove && allowNull && depth >= 3 && eval >= beta
                    && _pos.HasNonPawnMaterial(_pos.Side))
                {
                    // Default R = 2 + depth/4, for example 4 at depth 8; the child depth depth-1-R
                    // may drop to or below zero and go straight into quiescence.
                    int r = _features.NullDyn ? 3 + depth / 3 + Math.Min((eval - beta) / 200, 3) : (_features.NullDyn2 ? 3 + depth / 4 : 2 + depth / 4);
                    // A zero move at this ply stops the child from using counter-move or
                    // continuation history keyed on the null move.
                    _moveStack[ply] = 0;
                    _pieceStack[ply] = 0;
                    _pos.MakeNullMove();
                    _nnue?.PushNull();
                    int score = -Node(depth - 1 - r, -beta, -beta + 1, ply + 1, allowNull: false);
                    _pos.UnmakeMove();
                    _nnue?.Pop();
                    if (_shared.Stop) return 0;
                    if (score >= beta)
                    {
                        // A mate score from a null-move search is not a proven mate, so beta is
                        // returned instead.
                        if (score >= MateThreshold) return beta;
                        return score;
                    }
                }
            }

            // --- singular extension (ply > 0) ---
            // The other moves are searched at reduced depth with the hash move excluded at its ply.
            // If none reaches the TT score minus a depth margin, the hash move is singular and gets
            // one extra ply; if that reduced search already reaches beta, the node is cut.
            int extension = 0;
            if (_features.Singular && ply > 0 && depth >= 7 && ttHit && ttMove != 0
                && entry.Depth >= depth - 3 && entry.Flag != TranspositionTable.FlagUpper
                && Math.Abs(entry.Score) < MateThreshold)
            {
                // The margin grows with depth: at depth 8 the other moves must stay 16 below the
                // TT score for the hash move to count as singular.
                int singularBeta = FromTt(entry.Score, ply) - 2 * depth;
                _excluded[ply] = ttMove;
                // This re-enters the same ply with the same position; only _excluded[ply] differs.
                int verification = Node((depth - 1) / 2, singularBeta - 1, singularBeta, ply, allowNull: false);
                _excluded[ply] = 0;
                if (_shared.Stop) return 0;
                if (verification < singularBeta) extension = 1;
                else if (!pvNode && singularBeta >= beta) return singularBeta;
            }

            // --- generate and order the moves ---
            int[] moves = _moves[ply];
            int[] scores = _scores[ply];
            int[] quiets = _quietsTried[ply];
            int n = _pos.GenerateMoves(moves, false);
            ScoreMoves(moves, scores, n, ttMove, ply);

            bool futility = SearchOptions.Futility && !pvNode && !inCheck && depth <= 3 && Math.Abs(alpha) < MateThreshold
                          && eval + FutilityMargin[depth] <= alpha;

            int best = -Infinity;
            int bestMove = 0;
            int searched = 0, nQuiet = 0;
            int origAlpha = alpha;

            for (int idx = 0; idx < n; ++idx)
            {
                PickNext(moves, scores, idx, n);
                int move = moves[idx];
                if (move == excluded) continue; // the singular move under verification is left out
                // A move counts as quiet when its target square is empty; checks are not
                // considered.
                bool quiet = _pos[Mv.To(move)] == 0;
                var movingPiece = _pos[Mv.From(move)];

                // Late-move pruning.
                if (SearchOptions.LateMovePruning && !pvNode && !inCheck && quiet && searched > 0)
                {
                    int maxDepth = _features.LmpDeep ? 5 : 3;
                    // The quiet-move limit is 3 + 2*depth², for example 11 at depth 2; it is
                    // halved when Improving is switched on but the node is not improving, and
                    // raised by 2 when improving.
                    if (depth <= maxDepth && nQuiet >= (3 + 2 * depth * depth) / (_features.Improving && !improving ? 2 : 1) + (improving ? 2 : 0)) continue;
                }

                // Bad-capture pruning: a capture by a more valuable piece onto a square the
                // opponent attacks.
                if (_features.BadCapPrune && !pvNode && !inCheck && !quiet && searched > 0 && depth <= 4 && move != ttMove)
                {
                    int cap = SeeValue[Piece.TypeOf(_pos[Mv.To(move)])];
                    int atk = SeeValue[Piece.TypeOf(_pos[Mv.From(move)])];
                    if (atk > cap + 50 && _pos.IsSquareAttacked(Mv.To(move), _pos.Side ^ 1)) continue;
                }

                _moveStack[ply] = move;
                _pieceStack[ply] = _pos[Mv.From(move)];
                var from = Mv.From(move);
                var to = Mv.To(move);
                var captured = _pos[to];
                // GenerateMoves yields pseudo-legal moves; MakeMove rejects illegal ones and they
                // are not counted in 'searched'.
                if (!_pos.MakeMove(move)) continue;
                _nnue?.Push(_pos, movingPiece, from, to, captured);
                bool givesCheck = _pos.LastMoveGaveCheck;

                // Futility pruning.
                if (futility && quiet && !givesCheck && searched > 0) { _pos.UnmakeMove(); _nnue?.Pop(); continue; }

                searched++;
                if (quiet) quiets[nQuiet++] = move;
                // the singular move being extended gets one extra ply (it is the single hot line)
                int newDepth = depth - 1 + (move == ttMove ? extension : 0);

                int score;
                if (searched == 1)
                {
                    score = -Node(newDepth, -beta, -alpha, ply + 1, allowNull: true);
                }
                else
                {
                    // Late-move reduction.
                    int reduction = 0;
                    if (SearchOptions.LateMoveReduction && depth >= 3 && quiet && !inCheck && !givesCheck)
                    {
                        // Both indices are capped at 63 to stay inside the 64x64 table; the result
                        // is then clamped to 0..depth-2, so the reduced search keeps at least
                        // depth 1 before newDepth.
                        reduction = Lmr[Math.Min(depth, 63), Math.Min(searched, 63)];
                        if (pvNode) reduction--;
                        if (move == _killers[ply, 0] || move == _killers[ply, 1]) reduction--;
                        if (_features.Improving && !improving) reduction++;
                        int quietHistory = QuietHistory(move, movingPiece, ply);
                        if (_features.HistLmr) reduction -= quietHistory / 8192;         // high-history quiets searched deeper
                        if (_features.HistLmr2) reduction -= Math.Clamp(quietHistory / 16384, -2, 2);
                        reduction = Math.Clamp(reduction, 0, depth - 2);
                    }

                    score = -Node(newDepth - reduction, -alpha - 1, -alpha, ply + 1, allowNull: true);
                    // A reduced search that beats alpha is first repeated at full depth with a
                    // null window, and widened only if it still lands inside the window.
                    if (score > alpha && reduction > 0)
                    {
                        score = -Node(newDepth, -alpha - 1, -alpha, ply + 1, allowNull: true); // re-search without reduction
                    }
                    if (score > alpha && score < beta)
                    {
                        score = -Node(newDepth, -beta, -alpha, ply + 1, allowNull: true); // full-window re-search
                    }
                }

                _pos.UnmakeMove();
                _nnue?.Pop();
                if (_shared.Stop) return 0;

                if (score > best)
                {
                    best = score;
                    bestMove = move;
                    if (score > alpha)
                    {
                        alpha = score;
                        if (ply == 0) RootBestMove = move;

                        // PV update
                        _pv[ply, ply] = move;
                        // The child's PV is copied only up to the length it recorded, so leftovers
                        // from earlier siblings are never taken over.
                        for (int next = ply + 1; next < _pvLength[ply + 1]; ++next) _pv[ply, next] = _pv[ply + 1, next];
                        _pvLength[ply] = Math.Max(ply + 1, _pvLength[ply + 1]);

                        if (score >= beta)
                        {
                            // history bonus for the cutoff quiet move
                            if (quiet)
                            {
                                // LazyMargin (400) is reused here as the cap on the history bonus,
                                // so depth² stops growing after depth 20.
                                int maxHistory = LazyMargin;
                                if (_killers[ply, 0] != move) { _killers[ply, 1] = _killers[ply, 0]; _killers[ply, 0] = move; }
                                int bonus = Math.Min(depth * depth, maxHistory);
                                for (int q = 0; q < nQuiet; q++)
                                {
                                    int other = quiets[q];
                                    // Every quiet move tried before the cutoff is penalised by the
                                    // same amount the cutoff move gains.
                                    UpdateQuietStats(other, ply, other == move ? bonus : -bonus);
                                }
                                // counter move
                                if (_features.CounterMove && ply > 0 && _moveStack[ply - 1] != 0)
                                {
                                    _counter[PieceSquare(_pieceStack[ply - 1], Mv.To(_moveStack[ply - 1]))] = move;
                                }
                            }
                            break;
                        }
                    }
                }
            }

            if (searched == 0)
                return excluded != 0 ? alpha : -Mate + ply; // no legal move loses; a verification search keeps alpha

            // Flag codes: 2 = lower bound (fail high), 1 = exact, 3 = upper bound (fail low); the
            // TT probes rely on these values.
            int flag = best >= beta ? TranspositionTable.FlagLower : (best > origAlpha ? TranspositionTable.FlagExact : TranspositionTable.FlagUpper);
            // Scores from an exclusion search leave out the best move, so storing them would
            // corrupt this position's entry.
            if (excluded == 0)
                _shared.Tt.Store(_pos.Hash, bestMove, ToTt(best, ply), depth, flag);
            return best;
        }
    }
}
