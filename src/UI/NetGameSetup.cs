using Chess.Net;

namespace Chess.UI;

/// <summary>联机对局的开局参数。</summary>
internal sealed record NetGameSetup(
    NetSession Session,
    int LocalSide,
    string LocalName,
    string RemoteName,
    bool TimerOn,
    int GameMinutes,
    int MoveSeconds,
    int Byoyomi,
    bool Watching = false,
    string StartFen = "",
    string StartLabel = "标准开局");
