/*
 * Immutable row of the game history table, where PlyCount derives the half-move count from Moves.
 */
namespace Chess.Data;

/// <summary>棋谱 / 历史记录表的一行。</summary>
public sealed record GameRecord(
    long Id,
    string Title,
    string Red,             // 红方一方（单机叫「红方」）
    string Black,           // 黑方一方（单机叫「黑方」）
    string Result,          // 对局结果
    string Moves,           // 以空格分隔的着法
    string Pgn,             // 导出的象棋 PGN
    int Mode,               // 对局模式
    DateTime CreatedAt,
    DateTime UpdatedAt)
{
    /// <summary>
    /// Empty Moves gives 0, and otherwise repeated spaces are skipped, so "a  b " counts 2.
    /// </summary>
    public int PlyCount => Moves.Length == 0 ? 0 : Moves.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
}
