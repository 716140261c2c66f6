namespace Chess.Engine
{
    using System;
    using Chess.Core;

    /// <summary>
    /// Make/unmake hooks, the evaluation cache and the history tables of the worker.
    /// </summary>
    internal sealed partial class SearchWorker
    {
        // ===================================================================
        // NNUE stack hooks: accumulate on the way down, undo on the way back
        // ===================================================================

        private bool Make(int m)
        {
            int from = Mv.From(m), to = Mv.To(m);
            var piece = _pos[from];
            var victim = _pos[to];
            if (!_pos.MakeMove(m)) return false;
            _nnue?.Push(_pos, piece, from, to, victim);
            return true;
        }

        private void MakeNull()
        {
            _pos.MakeNullMove();
            _nnue?.PushNull();
        }

        private void Unmake()
        {
            _pos.UnmakeMove();
            _nnue?.Pop();
        }

        // ===================================================================
        // per-worker evaluation cache (Zobrist-keyed)
        // ===================================================================

        /// <summary>
        /// Per-node static evaluation through a small direct-mapped cache keyed by the Zobrist
        /// hash. Uses the incremental NNUE value when available, the classical evaluator otherwise.
        /// </summary>
        private int Evaluate()
        {
            ulong key = _pos.Hash;
            // The mask works because EvalCacheSize is a power of two; colliding positions simply
            // overwrite the slot.
            int slot = (int)(key & (EvalCacheSize - 1));
            if (_evalKeys[slot] == key) return _evalValues[slot];
            int score = _nnue != null ? _nnue.Evaluate(_pos.Side) : Evaluator.Evaluate(_pos);
            _evalKeys[slot] = key;
            _evalValues[slot] = score;
            return score;
        }

        // ===================================================================
        // history table helpers
        // ===================================================================

        /// <summary>gravity-style history update: entries saturate near ±16384.</summary>
        private void UpdateHistory(int move, int bonus)
        {
            ref int h = ref _history[Mv.From(move) * Sq.Count + Mv.To(move)];
            // The gravity term shrinks entries near the limit: at h = 16384 a +400 bonus adds
            // nothing, and a -400 malus removes 800.
            h += bonus - h * Math.Abs(bonus) / 16384;
        }

        /// <summary>
        /// A quiet move's bonus updates its from-to history and, with ContHist on, the
        /// continuation history of the two previous moves.
        /// </summary>
        private void UpdateQuietStats(int move, int ply, int bonus)
        {
            UpdateHistory(move, bonus);
            if (_cont == null || !_features.ContHist) return;
            int key = PieceSquare(_pos[Mv.From(move)], Mv.To(move));
            for (int back = 1; back <= 2; back++)
            {
                if (ply >= back && _moveStack[ply - back] != 0)
                {
                    ref short e = ref _cont[PieceSquare(_pieceStack[ply - back], Mv.To(_moveStack[ply - back])) * PieceSquares + key];
                    // The same gravity rule as the from-to history; with |bonus| <= 400 the
                    // entries stay within short range.
                    e += (short)(bonus - e * Math.Abs(bonus) / 16384);
                }
            }
        }

        private int QuietHistory(int move, sbyte piece, int ply)
        {
            int h = _history[Mv.From(move) * Sq.Count + Mv.To(move)];
            if (_cont == null || !_features.ContHist) return h;
            int key = PieceSquare(piece, Mv.To(move));
            for (int back = 1; back <= 2; back++)
            {
                // Slots with a zero move (null move or nothing played yet) are skipped, both here
                // and in UpdateQuietStats.
                if (ply >= back && _moveStack[ply - back] != 0)
                    h += _cont[PieceSquare(_pieceStack[ply - back], Mv.To(_moveStack[ply - back])) * PieceSquares + key];
            }
            return h;
        }
    }
}
