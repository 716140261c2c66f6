/*
 * Fixed string values for the message "t" field: heartbeat ping and pong, goodbye, joining or
 * watching.
 */
namespace Chess.Net;

/// <summary>线路报文里 "t" 字段的固定取值（心跳、离开、进房方式）。</summary>
public static class Protocol
{
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Bye = "bye";
    public const string Join = "join";
    public const string Watch = "watch";
}
