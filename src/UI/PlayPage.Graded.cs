using System.Text.Json;
using System.Text.Json.Nodes;
using Chess.Core;
using Chess.Engine;

namespace Chess.UI;

/// <summary>棋盘走子页面。</summary>
internal sealed partial class PlayPage : UserControl
{
    /// <summary>分析评级；BestMove：当时的最优着法。</summary>
    private sealed record Graded(MoveGrade Grade, int Loss, int BestMove);
}
