namespace Chess.Engine;

/// <summary>象棋引擎在本机的位置</summary>
public sealed record EngineLocation(
    string ExePath,     // 绝对路径
    string EvalFile,
    string Arch,
    bool Supported)
{
    /// <summary>"universal"（运行时自动选择）或具体的 SIMD 层次</summary>
    public string ArchDescription => Arch switch
    {
        "universal" => "通用版，运行时自动选指令集",
        "x86-64" => "基础版",
        _ => Arch.ToUpperInvariant() + " 版",
    };
}
