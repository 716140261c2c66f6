/*
 * Starts a batch of UCI review engines in parallel, tags each one that started with a pool key and
 * hands it back to the review pool, then clears the warming flag on the UI thread. The same part
 * of the page declares the purposes a search can serve and the phases of the LAN waiting page. A
 * record bundles a LAN session with the room settings that travel with it.
 */
using Chess.Core;
using Chess.Data;
using Chess.Engine;

namespace Chess.UI;

internal sealed partial class PlayPage : UserControl
{
    private enum SearchPurpose { ComputerMove, Analysis, Hint, PlayForSide, Evaluate }
    /// <summary>局域网等待对局页的阶段。</summary>
    private enum LobbyPhase { None, Waiting, Talking }

    /// <summary>并行启动若干复盘引擎，记下池键后放回复盘池；结束时清除预热标记。</summary>
    private async Task WarmReviewPoolAsync(string key, int need, int threads, int hash, EngineLocation location)
    {
        try
        {
            var engines = await Task.WhenAll(
                Enumerable.Range(0, need).Select(async _ =>
                {
                    // A failed start returns null instead of throwing, so one bad engine does not
                    // fault Task.WhenAll and lose the engines that did start.
                    try { return await UciEngine.StartAsync(location.ExePath, threads, hash, location.EvalFile, ""); }
                    catch (Exception) { return null; }
                }));
            foreach (var eng in engines)
            {
                // Null entries are the engines that failed to start; they are skipped and nothing
                // is reported.
                if (eng == null) continue;
                eng.PoolKey = key;
                ReleaseReviewEngine(eng);
            }
        }
        finally
        {
            // Runs even when warming throws, so the flag is always reset. BeginInvoke moves the
            // write to the UI thread, and it is skipped once the control has no handle or is
            // disposed, where BeginInvoke would throw.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(() => _reviewWarming = false);
        }
    }
}

/// <summary>局域网对弈的连接与房间信息。</summary>
internal sealed record NetLobby(
    Chess.Net.NetSession Session,   // 已建立的局域网会话（连接成功后交给对局窗口）
    bool IsHost,                    // 本机是否房主
    string LocalName,               // 本机名字
    string Code,                    // 房间码（房主的可分享连接码；客人回填）
    int HostSide = 0,               // 房主执的一方（0 红 1 黑），随 n/start 带给客人
    bool TimerOn = false,           // 是否限时
    int Minutes = 0,                // 局时（分钟）
    int MoveSeconds = 0,            // 步时（秒）
    int Byoyomi = 0,                // 读秒
    string StartFen = "",           // 开局载入的 FEN（空 = 标准开局；非空时随 n/start 带给客人）
    string StartLabel = "标准开局"   // FEN 来源短标（"标准开局"/"来自局面编辑"/"将帅残局库"等）
);
