namespace Chess.Engine;

/// <summary>置换表条目（解包后的形式）。</summary>
internal readonly record struct TtEntry(int Move, int Score, int Depth, int Flag);
