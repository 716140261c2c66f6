/*
 * Keeps a process-wide, lock-guarded count per (position hash, move) of losses the computer
 * suffered after playing that move, and turns it into a capped score penalty. Load picks the file
 * path and replaces the counts from it; Learn and Clear change the counts and then rewrite the
 * whole file. Until Load has run no path is set, so changes stay in memory only.
 */
using System.Globalization;
using System.IO;

namespace Chess.Engine
{
    /// <summary>输过就记下自己走的局面+招法，之后再出现该局面就绕开它；
    /// 落到本机磁盘，跨次启动保留。</summary>
    public static class LossMemory
    {
        /// <summary>每记住一次败局，该招法此后受到的惩罚分。</summary>
        public const int PenaltyPerLoss = 40;

        /// <summary>惩罚与次数封顶按几次计。</summary>
        public const int MaxCount = 6;

        /// <summary>
        /// Raw counts go up to 99, while Times and Penalty cap what they report at MaxCount.
        /// </summary>
        private static readonly Dictionary<(ulong, int), int> Counts = new();
        private static readonly object Gate = new();
        private static string? _path;

        /// <summary>已记住的败局（position,move）条数（观察用）。</summary>
        public static int Count { get { lock (Gate) return Counts.Count; } }

        /// <summary>局面+招法累计记住几次，封顶 MaxCount。</summary>
        public static int Times(ulong hash, int move)
        {
            // A stored count of 9 reports as 6.
            lock (Gate) return Counts.TryGetValue((hash, move), out int c) ? Math.Min(c, MaxCount) : 0;
        }

        /// <summary>某局面+招法的盲点惩罚（没输过的为 0；封顶 MaxCount 次）。</summary>
        public static int Penalty(ulong hash, int move)
        {
            // Two losses give 80; nine losses still give 6 × 40 = 240.
            lock (Gate) return Counts.TryGetValue((hash, move), out int c) ? Math.Min(c, MaxCount) * PenaltyPerLoss : 0;
        }

        /// <summary>载入本机败局记忆文件（每行 "hash\tmove\tcount"）；文件不存在等同空记忆。</summary>
        public static void Load(string path)
        {
            lock (Gate)
            {
                // The path is kept even when the file is missing, so the first later save creates
                // it.
                _path = path;
                Counts.Clear();
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadLines(path))
                {
                    string[] parts = line.Split('\t');
                    // Malformed lines and non-positive counts are skipped silently; the hash is
                    // read as hex to match the X16 format Save writes, and a repeated key keeps
                    // its last line.
                    if (parts.Length == 3
                        && ulong.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong hash)
                        && int.TryParse(parts[1], out int move) && int.TryParse(parts[2], out int count) && count > 0)
                        Counts[(hash, move)] = count;
                }
            }
        }

        /// <summary>一局结束后更新计数：输了记住（+1），赢了褪色（-1，没有就不建）。</summary>
        public static void Learn(IEnumerable<(ulong Hash, int Move)> computerMoves, bool computerLost)
        {
            lock (Gate)
            {
                foreach (var key in computerMoves)
                {
                    Counts.TryGetValue(key, out int c);
                    // A win on a key that was never stored gives -1, which removes nothing and
                    // creates nothing; a key listed twice in one game is counted twice.
                    c = computerLost ? Math.Min(c + 1, 99) : c - 1;
                    if (c > 0) Counts[key] = c; else Counts.Remove(key);
                }
                // Saving inside the lock keeps the file in step with the dictionary.
                Save();
            }
        }

        /// <summary>清空败局记忆（重置运行中的记忆并覆盖磁盘文件）。</summary>
        public static void Clear()
        {
            lock (Gate)
            {
                Counts.Clear();
                Save();
            }
        }

        private static void Save()
        {
            if (_path == null) return;
            try
            {
                // false overwrites the file, so every save writes out the full current dictionary.
                using var sw = new StreamWriter(_path, false);
                foreach (var (key, count) in Counts)
                    sw.Write($"{key.Item1:X16}\t{key.Item2}\t{count}\n");
            }
            catch (IOException) { /* 写盘失败忽略：记忆只是本机小状态 */ }
        }
    }
}
