/*
 * Manages one game connection as newline-terminated UTF-8 JSON over a TcpClient. HostAsync and
 * JoinAsync connect two clients directly. CreateRoomAsync and EnterRoomAsync first connect to a
 * relay and trade raw handshake lines before building the session. The caller then subscribes to
 * Received and Disconnected and calls Start, which runs ReadLoop on the thread pool and posts each
 * event to the SynchronizationContext captured when the factory was called. Send, the ping timer
 * and Close share _sendLock and the _closed flag, so teardown happens once no matter which thread
 * notices the failure first.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Chess.Net;

/// <summary>
/// 两个客户端之间的一条对局连接。<br/>
/// 直连模式下一方监听、另一方主动连接；<br/>
/// 中转模式下双方都只连服务器，开房的一方为房主。<br/>
/// 报文是一行一条 JSON。
/// </summary>
public sealed class NetSession : IDisposable
{
    public const int DefaultPort = 52300;
    /// <summary>线路协议版本，建房和进房时发给服务器。</summary>
    public const int ProtocolVersion = 4;
    /// <summary>规则版本。</summary>
    public const int GameVersion = 4;

    /// <summary>中转服务器默认端口。</summary>
    public const int RelayPort = 52301;

    /// <summary>中转服务器（不传地址时的默认值）。</summary>
    public const string DefaultRelayServer = "chess-relay.example:52301";

    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SynchronizationContext _ui;
    private readonly System.Threading.Timer _ping;
    /// <summary>
    /// Written only inside Close under _sendLock; Send reads it without the lock as a quick early
    /// exit.
    /// </summary>
    private bool _closed;
    private readonly object _sendLock = new();
    /// <summary>
    /// Cancelled by Close so that a ReadLineAsync still waiting in ReadLoop ends.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private NetSession(TcpClient client, bool isHost, SynchronizationContext ui)
    {
        _client = client;
        // Disables Nagle coalescing, so each short one-line message goes out at once instead of
        // waiting to be batched.
        _client.NoDelay = true;
        _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        IsHost = isHost;
        _ui = ui;
        var stream = client.GetStream();
        var utf8 = new UTF8Encoding(false);     // 无 BOM
        _reader = new StreamReader(stream, utf8);
        // AutoFlush pushes every WriteLine to the socket immediately, and "\n" matches the
        // terminator that ReadLineRawAsync splits on.
        _writer = new StreamWriter(stream, utf8) { AutoFlush = true, NewLine = "\n" };
        // IPv4 映射成 IPv6 的远端地址（::ffff:x.x.x.x）换算回 v4 便于阅读
        RemoteAddress = client.Client.RemoteEndPoint is IPEndPoint ipe
            ? (ipe.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ipe.Address.MapToIPv4(), ipe.Port) : ipe).ToString()
            : "";
        // Fires first after 15 s and then every 15 s; Send ignores the tick once the session is
        // closed, and Close disposes the timer.
        _ping = new System.Threading.Timer(_ =>
            Send(new JsonObject { ["t"] = Protocol.Ping }), null, 15_000, 15_000);
    }

    /// <summary>true 表示本机开的房间（中转模式下是开新房的一方）。</summary>
    public bool IsHost { get; }
    /// <summary>true 表示这条连接是来看棋的（中转模式的观战）。</summary>
    public bool IsWatcher { get; private init; }
    /// <summary>远端地址（IP:端口）。直连模式是实际连上的地址，中转模式是服务器的地址。拿不到返回""。</summary>
    public string RemoteAddress { get; }

    /// <summary>对方的报文，在界面线程触发。</summary>
    public event Action<JsonObject>? Received;
    /// <summary>连接断开，在界面线程触发。</summary>
    public event Action<string>? Disconnected;

    public bool IsOpen => !_closed;

    // ——— 建立连接 ———

    /// <summary>
    /// 在 port 上等待对方连接。<br/>
    /// bind 缺省时监听所有接口。
    /// </summary>
    public static async Task<NetSession> HostAsync(int port, CancellationToken token, IPAddress? bind = null)
    {
        // Captured before the first await so events reach the caller's thread; with no current
        // context, the base SynchronizationContext posts to the thread pool.
        var ui = SynchronizationContext.Current ?? new SynchronizationContext();
        var listener = new TcpListener(bind ?? IPAddress.Any, port);
        // Backlog of one, and the finally stops the listener, so after one accept or a
        // cancellation no further peer can connect on this port.
        listener.Start(1);
        try { return new NetSession(await listener.AcceptTcpClientAsync(token), true, ui); }
        finally { listener.Stop(); }
    }

    public static async Task<NetSession> JoinAsync(string host, int port, CancellationToken token)
    {
        var ui = SynchronizationContext.Current ?? new SynchronizationContext();
        var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source adds a 10 s limit on top of the caller's token.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try { await client.ConnectAsync(host, port, timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            client.Dispose();
            throw new TimeoutException($"10 秒内连不上 {host}:{port}");
        }
        catch { client.Dispose(); throw; }
        return new NetSession(client, false, ui);
    }

    // ——— 中转服务器 ———

    /// <summary>
    /// 经中转服务器开新房：把对局码交给 onCode，然后等到有对手进来。<br/>
    /// 出错或取消时关闭连接。
    /// </summary>
    public static async Task<NetSession> CreateRoomAsync(string server, int port, Action<string> onCode,
                                                         CancellationToken token, string name = "")
    {
        var ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Uses the same 10 s connect limit as JoinAsync.
        var client = await ConnectAsync(server, port, token);
        try
        {
            var stream = client.GetStream();
            await WriteLineRawAsync(stream, new JsonObject { ["t"] = "room", ["op"] = "create", ["name"] = name, ["v"] = ProtocolVersion }, token);
            var ack = await ReadLineRawAsync(stream, token) ?? throw new IOException("服务器没有回应");
            // A missing or false "ok" counts as a refusal; the server's "error" text is used when
            // present, for example {"ok":false,"error":"x"} throws with message "x".
            if (!(ack["ok"]?.GetValue<bool>() ?? false))
                throw new InvalidOperationException((string?)ack["error"] ?? "服务器拒绝建房");
            onCode((string?)ack["code"] ?? "");
            // Waits for a second line announcing the opponent; this can last as long as nobody
            // joins, and only the token ends it.
            var paired = await ReadLineRawAsync(stream, token) ?? throw new IOException("服务器断开了连接");
            if (!(paired["paired"]?.GetValue<bool>() ?? false))
                throw new InvalidOperationException((string?)paired["error"] ?? "房间已关闭");
            // The relay room creator is host even though it dialled out.
            return new NetSession(client, true, ui);
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>经中转服务器凭对局码加入（服务器拒绝时抛异常）。</summary>
    public static Task<NetSession> JoinRoomAsync(string server, int port, string code,
                                                 CancellationToken token, string name = "")
        => EnterRoomAsync(server, port, Protocol.Join, code, name, token);

    /// <summary>经中转服务器观战：只看房间里正在下的棋，不参与对局。</summary>
    public static Task<NetSession> WatchRoomAsync(string server, int port, string code, string name,
                                                  CancellationToken token)
        => EnterRoomAsync(server, port, Protocol.Watch, code, name, token);

    private static async Task<NetSession> EnterRoomAsync(string server, int port, string op, string code,
                                                         string name, CancellationToken token)
    {
        var ui = SynchronizationContext.Current ?? new SynchronizationContext();
        var client = await ConnectAsync(server, port, token);
        try
        {
            var stream = client.GetStream();
            await WriteLineRawAsync(stream, new JsonObject
            {
                ["t"] = "room", ["op"] = op, ["code"] = code, ["name"] = name, ["v"] = ProtocolVersion,
            }, token);
            var ack = await ReadLineRawAsync(stream, token) ?? throw new IOException("服务器没有回应");
            if (!(ack["ok"]?.GetValue<bool>() ?? false))
                throw new InvalidOperationException((string?)ack["error"] ?? (op == Protocol.Watch ? "观战失败" : "加入失败"));
            // IsWatcher changes only the disconnect reasons chosen in ReadLoop.
            return new NetSession(client, false, ui) { IsWatcher = op == Protocol.Watch };
        }
        catch { client.Dispose(); throw; }
    }

    private static async Task<TcpClient> ConnectAsync(string host, int port, CancellationToken token)
    {
        var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await client.ConnectAsync(host, port, timeout.Token);
            return client;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            client.Dispose();
            throw new TimeoutException($"10 秒内连不上 {host}:{port}");
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>握手阶段直接往流里写一行 JSON。</summary>
    private static async Task WriteLineRawAsync(NetworkStream stream, JsonObject message, CancellationToken token)
    {
        // Same framing as the session writer: UTF-8 without BOM plus "\n".
        var line = new UTF8Encoding(false).GetBytes(message.ToJsonString() + "\n");
        await stream.WriteAsync(line, token);
    }

    /// <summary>逐字节读一行握手回应并解析成 JSON；行尾前断开时返回 null。</summary>
    private static async Task<JsonObject?> ReadLineRawAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new List<byte>(128);
        var one = new byte[1];
        while (true)
        {
            // Reads one byte at a time so nothing past the handshake newline is consumed, leaving
            // later messages in the stream for the StreamReader created by the constructor.
            if (await stream.ReadAsync(one, token) == 0) return null;            // 没发完就掉线
            if (one[0] == '\n') break;
            buffer.Add(one[0]);
            // The check runs after appending, so a line without a newline fails once it passes
            // 65536 bytes instead of growing without bound.
            if (buffer.Count > 64 * 1024) throw new IOException("服务器回应太长");   // 防止对面发来的不是回应而是无尽字节
        }
        // Valid JSON that is not an object, such as an array, yields null; callers then throw the
        // same "no response" error as for a dropped connection.
        try { return JsonNode.Parse(Encoding.UTF8.GetString(buffer.ToArray())) as JsonObject; }
        catch (JsonException) { throw new IOException("服务器回应格式不对（地址可能不是象棋中转服务器）"); }
    }

    // ——— 循环 ———

    public void Start() => Task.Run(ReadLoop);

    private async Task ReadLoop()
    {
        // Default reason used when the stream ends without a bye message.
        string reason = IsWatcher ? "房间已关闭" : "对方断开了连接";
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var line = await _reader.ReadLineAsync(_cts.Token);
                if (line == null) break;
                if (line.Length == 0) continue;
                JsonObject? msg;
                try { msg = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { continue; }                 // 一行坏报文不影响后续
                if (msg == null) continue;
                // Drops messages whose "t" is present but not a string; a missing "t" becomes ""
                // and is still forwarded to Received.
                if (msg["t"] is { } type && type.GetValueKind() != JsonValueKind.String) continue;

                var t = (string?)msg["t"] ?? "";
                // Keepalive traffic is handled here and never reaches Received.
                if (t == Protocol.Ping) { Send(new JsonObject { ["t"] = Protocol.Pong }); continue; }
                if (t == Protocol.Pong) continue;
                if (t == Protocol.Bye) { reason = IsWatcher ? "棋手离开，对局结束" : "对方离开了对局"; break; }

                // Each iteration has its own msg, so the posted lambda delivers the right message
                // even after the loop moves on.
                _ui.Post(_ => Received?.Invoke(msg), null);
            }
        }
        catch (OperationCanceledException) { reason = "已断开"; }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        // Close runs only once, so whichever caller closes first decides the reason passed to
        // Disconnected.
        Close(reason);
    }

    public void Send(JsonObject message)
    {
        if (_closed) return;
        try
        {
            // Serializes writes from the timer thread, the pong reply in ReadLoop and caller
            // threads so lines never interleave.
            lock (_sendLock) _writer.WriteLine(message.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The lock is already released here, so Close can take it again.
            Close("网络中断");
        }
    }

    private void Close(string reason)
    {
        // Check-and-set under the lock makes the rest of Close run exactly once across threads.
        lock (_sendLock)
        {
            if (_closed) return;
            _closed = true;
        }
        _ping.Dispose();
        _cts.Cancel();
        // Closing the socket also ends a read that is still blocked in ReadLoop.
        try { _client.Close(); } catch (SocketException) { }
        _ui.Post(_ => Disconnected?.Invoke(reason), null);
    }

    public void Dispose()
    {
        // The bye message is sent only while the session is still open; it tells the peer this was
        // a deliberate leave.
        if (!_closed) Send(new JsonObject { ["t"] = Protocol.Bye });
        Close("你离开了对局");
    }

    // ——— 本机地址（给局域网对弈提示用）———

    /// <summary>
    /// 本机 IPv4 地址，附接口名。<br/>
    /// 跳过未启用的接口、回环接口与自动分配地址。
    /// </summary>
    public static List<string> LocalAddresses()
    {
        var list = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Skips interfaces that are down and the loopback interface.
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are listed.
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var ip = addr.Address.ToString();
                if (ip.StartsWith("169.254.")) continue;    // 自动分配地址，对方连不上
                list.Add($"{ip}（{nic.Name}）");
            }
        }
        return list;
    }

    /// <summary>解析"IP:端口"文本；省略端口时用默认值。</summary>
    public static bool TryParseAddress(string text, out string host, out int port, int defaultPort = DefaultPort)
    {
        // Full-width colons typed with a Chinese input method are treated as ordinary colons.
        text = text.Trim().Replace('：', ':');
        host = text; port = defaultPort;
        int colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon)          // 恰好一个冒号才当作带端口
        {
            host = text[..colon].Trim();
            // A non-numeric or out-of-range port, for example "host:70000", returns false.
            if (!int.TryParse(text[(colon + 1)..].Trim(), out port) || port is < 1 or > 65535) return false;
        }
        // Empty input, or text that is only a colon and a port, leaves an empty host and fails.
        return host.Length > 0;
    }
}
