namespace Chess.Data;

/// <summary>布局库 / 残局库表的一行（方案 library 表）。</summary>
public sealed record LibraryEntry(
    long Id,
    LibraryKind Kind,
    string Collection,      // 分类
    string Name,            // 名称
    string Description,     // 一句自评
    string Pgn,             // 盘面 PGN
    int SortOrder,
    DateTime CreatedAt);
