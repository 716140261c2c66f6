/*
 * Answers a move request in one of three ways, checked in order: an opening-book move returned at
 * once as a finished task, a temperature-driven human-style pick on the second search engine, or a
 * bounded search on the main engine run on the thread pool. Every path works on a clone of the
 * caller's position, and the book and human paths each report a single SearchInfo before
 * returning.
 */
using Chess.Core;

namespace Chess.Engine
{
    /// <summary>内置搜索引擎门面：开局库 + 迭代加深 / 拟人两档搜索，对 UI 暴露异步接口。</summary>
    public sealed class BuiltinEngine : IChessEngine, IDisposable
    {
        private readonly SearchEngine _search = new(64);
        private readonly SearchEngine _human = new(16);
        private readonly Random _rng = new();

        /// <summary>开局走棋取自开局库。</summary>
        public bool UseBook { get; set; } = true;

        public string Name => SearchOptions.Nnue && NnueNetwork.Default != null ? "AZ引擎 · NNUE v5" : "AZ引擎 · 手写评估";
        /// <summary>
        /// Values below one are raised to one, so setting 0 or -4 leaves a single thread.
        /// </summary>
        public int Threads { get => _search.Threads; set => _search.Threads = Math.Max(1, value); }
        public int HashMb { set => _search.SetHashSize(value); }
        public int BookSize => OpeningBook.Default?.Count ?? 0;

        /// <summary>
        /// Both engines are reset, so state from the human-style engine does not carry into the
        /// next game either.
        /// </summary>
        public void NewGame() { _search.Clear(); _human.Clear(); }

        public Task<SearchResult> SearchAsync(Position position, SearchLimits limits, CancellationToken token,
            Action<SearchInfo>? onInfo)
        {
            Position root = position.Clone();   // 调用方代码还要继续执手中 position 的招

            // 开局库命中则直接兑现一招（无限分析时不查库）
            bool infinite = limits.IsInfinite;
            // The book is skipped whenever a human temperature is set, so human mode never plays
            // book moves; a book reply is reported as depth 0 with no nodes.
            if (UseBook && limits.AllowBook && limits.HumanTemperature == 0 && !infinite &&
                OpeningBook.Default?.Pick(root, _rng) is { } book)
            {
                int[] pv = { book.Move };
                onInfo?.Invoke(new SearchInfo(0, book.Score, 0, 0, pv));
                return Task.FromResult(new SearchResult(book.Move, book.Score, 0, pv, 0));
            }

            // 拟人模式（见 HumanPlay）
            if (limits.HumanTemperature > 0 && limits.Depth > 0 && !infinite)
                return Task.Run(() =>
                {
                    var res = HumanPlay.Choose(_human, root, limits.Depth, limits.HumanTemperature, _rng, token);
                    onInfo?.Invoke(new SearchInfo(res.Depth, res.Score, res.Nodes, 0, res.Pv));
                    return res;
                });

            // A time-only limit still needs a depth bound; the search clamps it below MaxPly.
            int depth = limits.Depth > 0 ? limits.Depth : SearchWorker.MaxPly;
            // With no time limit the clock never stops the search, leaving depth, node count or
            // the token to end it; limits (0, 5000) give depth MaxPly and 5000 ms.
            long time = limits.TimeMs > 0 ? limits.TimeMs : long.MaxValue;
            return Task.Run(() => _search.Search(root, depth, time, token, onInfo, limits.Nodes));
        }

        public void Dispose() { }
    }
}
