/*
 * Describes one AI strength level and turns its fields into SearchLimits for the chosen engine,
 * plus display text. When PikaNodes is set, the external limit uses the 10000 ms safety cap
 * instead of PikaTimeMs.
 */
using System.Drawing;
using Chess.Core;
using Chess.Engine;

namespace Chess.Data;

/// <summary>
/// 人机的一挡棋力。免费内置引擎和 Pikafish 的棋力靠两种完全不同的单位调节：内置引擎靠
/// 搜索层数 / 每步用时 / 是否用开局库 / 拟人温度，Pikafish 靠节点数或每步用时。
/// </summary>
public sealed record StrengthLevel(string Name, int BuiltinDepth, int BuiltinTimeMs,
    bool BuiltinBook, long PikaNodes, int PikaTimeMs, int HumanTemperature = 0)
{
    private const int PikaSafetyMs = 10000;     // 按节点数限制时同时给的时间上限，保证一定能落子

    public string Realm { get; init; } = "";
    public string Motto { get; init; } = "";
    public Color RealmColor { get; init; } = Color.Black;
    public string Sense { get; init; } = "";
    public string Plane { get; init; } = "";

    /// <summary>按用的是内置引擎还是外置引擎给出搜索上限。</summary>
    public SearchLimits Limits(bool external) => external
        ? new SearchLimits(0, PikaNodes > 0 ? PikaSafetyMs : PikaTimeMs, PikaNodes, true, 0)
        : new SearchLimits(BuiltinDepth, BuiltinTimeMs, 0, BuiltinBook, HumanTemperature);

    public string Describe(bool external)
    {
        // A node count takes precedence over time, and time is shown in seconds, so 1500 ms reads
        // as 1.5.
        if (external) return PikaNodes > 0
            ? $"每步 {PikaNodes:N0} 节点"
            : $"每步约 {PikaTimeMs / 1000.0:0.#} 秒";
        // A positive depth is shown instead of the time limit.
        string search = BuiltinDepth > 0 ? $"搜索 {BuiltinDepth} 层" : $"每步约 {BuiltinTimeMs / 1000.0:0.#} 秒";
        // This returns before the book check, so the no-opening-book note never appears alongside
        // the human-like flag.
        if (HumanTemperature > 0) return search + "，拟人走棋";
        return BuiltinBook ? search : search + "，不用开局库";
    }

    /// <summary>列表里显示的名字——有境界时显示境界、口诀、神识与层面，否则只显示名字。</summary>
    public string Display() => Realm.Length > 0
        ? $"{Realm} · {Motto}（神识{Sense}，{Plane}）"
        : Name;
}
