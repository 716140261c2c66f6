using System.Text.Json;
using System.Text.Json.Nodes;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

/// <summary>棋盘走子页面。</summary>
internal sealed partial class PlayPage : UserControl
{
    private sealed record TimeOffer(int HostSide, bool TimerOn, int Minutes, int MoveSeconds, int Byoyomi,
        string? Fen, string StartLabel)
    {
        /// <summary>
        /// Each extra part is shown only when its seconds are above zero. With the timer off, the
        /// text is the fixed no-limit label, and both forms keep four leading spaces.
        /// </summary>
        public string TimerText => TimerOn
            ? $"    限时：每方 {Minutes} 分" + (MoveSeconds > 0 ? $" + 每步 {MoveSeconds} 秒" : "")
                + (Byoyomi > 0 ? $" + 读秒 {Byoyomi} 秒" : "")
            : "    无限时";
    }

    /// <summary>分析评级；Best：当时最优着法的分数。</summary>
    private sealed record Graded(MoveGrade Grade, int Loss, int Best);
}
