using Chess.Core;

namespace Chess.Engine;

/// <summary>对弈页使用的引擎：内置引擎或外置 UCI 引擎。</summary>
public interface IChessEngine
{
    string Name { get; }

    /// <summary>搜索 <paramref name="position"/> 的走子方，按限制返回最佳着法；评分以走子方为正。</summary>
    Task<SearchResult> SearchAsync(Position position, SearchLimits limits, CancellationToken token,
        Action<SearchInfo>? onInfo = null);
}
