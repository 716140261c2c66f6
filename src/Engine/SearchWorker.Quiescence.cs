/*
 * Runs a capture-only search past the main search horizon and orders moves for both searches.
 * Quiesce scores a node by its static evaluation unless the side is in check, and also uses
 * transposition-table bounds. It then searches the moves in order, each step taking the best of
 * the rest. ScoreMoves sets that order by tier: hash move, captures by victim and attacker value,
 * the two killers, the counter move, then history. ToTt and FromTt change mate scores between
 * node-relative and root-relative form.
 */
namespace Chess.Engine
{
    using Chess.Core;

    /// <summary>
    /// Quiescence search, move ordering and mate-score conversion for the worker.
    /// </summary>
    internal sealed partial class SearchWorker
    {
        // ===================================================================
        // quiescence search
        // ===================================================================

        private int Quiesce(int alpha, int beta, int ply)
        {
            // This clears the PV at this ply, so a qsearch node leaves an empty line for its
            // parent to copy.
            _pvLength[ply] = ply;
            // Only the main thread checks the clock, once every 2048 nodes. Helper threads stop
            // through the shared flag.
            if ((++Nodes & 2047) == 0 && _isMain) CheckTime();
            if (_shared.Stop) return 0;
            if (ply >= MaxPly) return Evaluate();

            // a quiescence TT entry (stored by an earlier qsearch node) is just another bound
            if (_features.QsTt && ply > 0 && _shared.Tt.Probe(_pos.Hash, out var ttq))
            {
                // Any stored depth is enough here, because a qsearch node has no remaining depth
                // to compare.
                int ttScore = FromTt(ttq.Score, ply);
                if (ttq.Flag == TranspositionTable.FlagExact || (ttq.Flag == TranspositionTable.FlagLower && ttScore >= beta) || (ttq.Flag == TranspositionTable.FlagUpper && ttScore <= alpha)) return ttScore;
            }

            // At the root the check is computed. Deeper down, the flag set by the move just made
            // is used.
            bool inCheck = ply == 0 ? _pos.InCheck : _pos.LastMoveGaveCheck;
            int best = -Infinity;
            int eval = 0;
            if (!inCheck)
            {
                int stand = _pos.Side == Piece.Red ? _pos.Material : -_pos.Material;
                // The material score minus a 400 margin is an early fail-high. It is skipped with
                // NNUE, since NNUE can differ from raw material.
                if (SearchOptions.LazyEval && _nnue == null && stand - LazyMargin >= beta) return stand - LazyMargin; // only safe for the classical eval
                eval = Evaluate();
                // A quiet node takes the stand-pat score as its floor and returns at once if that
                // already beats beta. A node in check has no floor and starts from -Infinity.
                if (eval >= beta) return eval;
                if (eval > alpha) alpha = eval;
                best = eval;
            }

            int[] moves = _moves[ply];
            int[] scores = _scores[ply];
            // The second argument is false in check, the same value Node passes, so a node in
            // check gets the same move list Node uses.
            int n = _pos.GenerateMoves(moves, !inCheck);
            // A ttMove of 0 means no move gets the hash-move tier here.
            ScoreMoves(moves, scores, n, 0, ply);

            int searched = 0;
            int enemy = _pos.Side ^ 1;
            for (int idx = 0; idx < n; ++idx)
            {
                PickNext(moves, scores, idx, n);
                int move = moves[idx];

                // Delta pruning: skip captures that cannot raise alpha even with the victim.
                if (!inCheck && SearchOptions.QsearchPruning)
                {
                    int cap = SeeValue[Piece.TypeOf(_pos[Mv.To(move)])];
                    int att = SeeValue[Piece.TypeOf(_pos[Mv.From(move)])];
                    // This skips captures that can't reach alpha even with a 200 margin. For
                    // example, with eval 100, alpha 500 and a victim worth 100, 100+100+200 = 400
                    // < 500, so the capture is pruned.
                    if (eval + cap + 200 < alpha) continue;
                    // This skips a capture that puts a piece worth more than victim+50 onto an
                    // attacked square. For example, a 900 piece taking a 200 piece on a defended
                    // square is skipped.
                    if (att > cap + 50 && _pos.IsSquareAttacked(Mv.To(move), enemy)) continue;
                }

                // The move and mover are recorded so deeper nodes can look up counter-move and
                // continuation history from them.
                _moveStack[ply] = move;
                _pieceStack[ply] = _pos[Mv.From(move)];
                // Illegal moves are skipped without counting as searched, which matters for the
                // mate test below.
                if (!Make(move)) continue;
                searched++;
                int score = -Quiesce(-beta, -alpha, ply + 1);
                _pos.UnmakeMove();
                _nnue?.Pop();
                if (_shared.Stop) return 0;

                if (score > best)
                {
                    best = score;
                    if (score > alpha) { alpha = score; if (score >= beta) break; }
                }
            }

            // In check with no legal move is mate at this ply. Adding ply makes a nearer mate
            // score lower for the side that is mated. When there are no captures and no check, the
            // stand-pat score is returned.
            if (inCheck && searched == 0) return -Mate + ply;
            return best;
        }

        // ===================================================================
        // move ordering and transposition-score conversion
        // ===================================================================

        private void ScoreMoves(int[] moves, int[] scores, int n, int ttMove, int ply)
        {
            for (int i = 0; i < n; ++i)
            {
                int m = moves[i];
                var captured = _pos[Mv.To(m)];
                // For example, a victim of value 90 taken by a piece of value 10 scores 1_000_000
                // + 1440 - 10 = 1_001_430, which ranks above both killers.
                if (m == ttMove) scores[i] = 2_000_000;
                else if (captured != 0) scores[i] = 1_000_000 + MvvValue[Piece.TypeOf(captured)] * 16 - MvvValue[Piece.TypeOf(_pos[Mv.From(m)])];
                else if (m == _killers[ply, 0]) scores[i] = 900_000;
                else if (m == _killers[ply, 1]) scores[i] = 800_000;
                else if (_features.CounterMove && ply > 0 && _moveStack[ply - 1] != 0 && m == _counter[PieceSquare(_pieceStack[ply - 1], Mv.To(_moveStack[ply - 1]))]) scores[i] = 700_000;
                else scores[i] = QuietHistory(m, _pos[Mv.From(m)], ply);
            }
        }

        /// <summary>
        /// One step of selection sort moves the best remaining move to slot i, keeping both arrays
        /// aligned. A beta cutoff then avoids sorting the rest, and the earlier move wins a tie.
        /// </summary>
        private static void PickNext(int[] moves, int[] scores, int i, int n)
        {
            int best = i;
            for (int j = i + 1; j < n; j++) if (scores[j] > scores[best]) best = j;
            if (best != i)
            {
                (moves[i], moves[best]) = (moves[best], moves[i]);
                (scores[i], scores[best]) = (scores[best], scores[i]);
            }
        }

        /// <summary>
        /// Mate scores are stored relative to this node. For example, Mate-5 found at ply 3 is
        /// stored as Mate-2.
        /// </summary>
        private static int ToTt(int score, int ply)
        {
            if (score > MateThreshold) return score + ply;
            if (score < -MateThreshold) return score - ply;
            return score;
        }

        /// <summary>
        /// This reverses ToTt for the reading ply. For example, Mate-2 read at ply 7 becomes Mate-9
        /// from the root.
        /// </summary>
        private static int FromTt(int score, int ply)
        {
            if (score > MateThreshold) return score - ply;
            if (score < -MateThreshold) return score + ply;
            return score;
        }
    }
}
