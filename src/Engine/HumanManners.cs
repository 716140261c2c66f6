/*
 * Decides resignations and draw offers before the computer moves, and answers the opponent's
 * offers, from a score on the computer's side and the ply count. The only state kept is the ply of
 * the last offer, which spaces offers apart.
 */
using Chess.Core;

namespace Chess.Engine;

/// <summary>
/// 电脑的棋品（练气～元婴）：没希望时认输，僵持的均势局主动提和，对手提和时看形势答复。
/// 评分一律以电脑一方为正。棋力越低越容易认输、越容易答应和棋。
/// </summary>
public sealed class HumanManners
{
    public enum Act { None, Resign, OfferDraw }

    /// <summary>开局阶段不认输（被将死除外）。</summary>
    private const int ResignFromPly = 30;
    /// <summary>提和：第几个半回合起、评分在 ± 多少以内、多少个半回合没吃子、两次提和至少隔几个半回合。</summary>
    private const int DrawFromPly = 60, DrawScore = 30, DrawQuietPlies = 10, DrawGap = 20;
    /// <summary>对手提和时，开局这么多个半回合内不答应。</summary>
    private const int AnswerFromPly = 20;

    private static readonly string[] ResignWords =
        { "这盘棋我输了，您下得真好。", "大势已去，我认输。", "技不如人，甘拜下风。" };
    private static readonly string[] OfferWords =
        { "局面平稳，谁也占不到便宜，和了吧？", "双方都没什么机会了，和棋如何？" };

    private readonly Random _rng;
    /// <summary>
    /// Starting far below any real ply lets the first offer pass the gap test, and halving keeps
    /// ply minus it from overflowing.
    /// </summary>
    private int _lastOfferPly = int.MinValue / 2;

    /// <param name="rng">答复提和时挑台词用；null 时自建。</param>
    public HumanManners(int level, Random? rng)
    {
        Level = level;
        _rng = rng ?? new Random();
    }

    public int Level { get; }

    /// <summary>落后这么多分（以下）就认输：练气 -500，每高一档多撑 100 分。</summary>
    private int ResignScore => -500 - 100 * Level;

    /// <summary>对手提和时，电脑领先不超过这么多分就答应：练气 100，每高一档少 20 分。</summary>
    private int AcceptScore => 100 - 20 * Level;

    /// <summary>轮到电脑走子前：认输、提和或照常走棋。</summary>
    public (Act, string) Decide(Position pos, int ply, int score, Random rng)
    {
        // A mate score against the computer resigns at any ply; otherwise, for example, level 2
        // resigns from ply 30 at -700 or lower.
        if (score <= -EngineScore.MateThreshold || (ply >= ResignFromPly && score <= ResignScore))
            return (Act.Resign, ResignWords[rng.Next(ResignWords.Length)]);

        // 局数比上次提和还少，说明已是新的一盘。
        if (ply < _lastOfferPly) _lastOfferPly = int.MinValue / 2;
        // For example, ply 70, score 20 and ten quiet plies qualify, but not within 20 plies of
        // the previous offer.
        if (ply >= DrawFromPly && Math.Abs(score) <= DrawScore && pos.HalfmoveClock >= DrawQuietPlies
            && ply - _lastOfferPly >= DrawGap)
        {
            _lastOfferPly = ply;
            return (Act.OfferDraw, OfferWords[rng.Next(OfferWords.Length)]);
        }
        return (Act.None, "");
    }

    /// <summary>对手提和时的答复。</summary>
    public (bool, string) ConsiderDraw(Position pos, int ply, int score)
    {
        // A mate score against the computer accepts even in the opening.
        if (score <= -EngineScore.MateThreshold) return (true, "好，和了吧。");
        if (ply < AnswerFromPly) return (false, "才刚开局，再下下看吧。");
        // At level 2 the limit is 60, so a lead of 61 refuses; from level 5 up, any positive lead
        // refuses.
        if (score > AcceptScore) return (false, _rng.Next(2) == 0 ? "我觉得形势还不错，再走走看。" : "我还想再争取一下。");
        return (true, score < -AcceptScore ? "承让了，和棋吧。" : "局面平稳，同意和棋。");
    }

    /// <summary>对手一再提和（第三次起），电脑领先不到 threshold × 次数 就松口。</summary>
    public static bool InsistedEnough(int offers, int score, int threshold) => offers >= 3 && score <= threshold * offers;
}
