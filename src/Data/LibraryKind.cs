namespace Chess.Data;

/// <summary>信息库条目的种类。数值存在 Library.Kind 列里，不能改。</summary>
public enum LibraryKind
{
    Opening = 1,    // 开局库
    Classic = 2,    // 古谱
    Trap = 3,       // 飞刀
    Endgame = 4,    // 经典残局
    Mate = 5,       // 基本杀法
    Position = 6,   // 局面库
}
