/*
 * Holds process-wide search switches and an optional replacement NNUE network for self-play
 * tuning. Apply sets the boolean switches by name through reflection from a comma-separated spec,
 * and Describe prints their current values as one log line.
 */
using System.Reflection;

namespace Chess.Engine;

/// <summary>
/// 搜索开关 —— 自我对弈调参用。
/// </summary>
public static class SearchOptions
{
    /// <summary>
    /// 自对弈调参用：换一个 NNUE 网络，不用重新构建整个程序。
    /// </summary>
    public static NnueNetwork? NetworkOverride;

    public static bool ReverseFutility = true;
    public static bool NullMove = true;
    public static bool Futility = false;     // 实测负收益，默认关
    public static bool LateMovePruning = true;
    public static bool LateMoveReduction = true;
    public static bool QsearchPruning = true;
    public static bool LazyEval = true;
    public static bool Aspiration = true;
    public static bool EvalFeatures = true;
    public static bool Nnue = true;

    /// <summary>一行描述当前开关状态（自对弈日志用）。</summary>
    public static string Describe()
        => $"RFP={ReverseFutility} Null={NullMove} Fut={Futility} LMP={LateMovePruning} LMR={LateMoveReduction} " +
           $"QsPrune={QsearchPruning} Lazy={LazyEval} Asp={Aspiration} Feat={EvalFeatures} Nnue={Nnue}";

    /// <summary>
    /// 按字段名设置开关（自对弈传不同配置用），名字不区分大小写。
    /// 格式："Futility=on" 或 "Futility=true,NullMove=false"；值为 on/1/true 时开，其余为关。
    /// </summary>
    public static void Apply(string spec)
    {
        // Each "name=value" part is handled on its own. For "NullMove=off,Futility=1", NullMove
        // becomes false and Futility becomes true.
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=');
            // A part with no '=' or with more than one '=' is skipped.
            if (kv.Length != 2) continue;
            bool val = kv[1].Trim().ToLowerInvariant() is "on" or "1" or "true";
            // The name is looked up among public static fields, ignoring case, and an unknown name
            // yields null, so nothing is set for it.
            var f = typeof(SearchOptions).GetField(kv[0].Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            f?.SetValue(null, val);
        }
    }
}
