/*
 * Tests NetSession over a direct loopback TCP link and through a relay process. xUnit shares one
 * RelayProcess per test class through IClassFixture: it runs the relay script with python3 on a
 * free port and blocks until the port accepts connections. Each relay test connects with the
 * fixture's port. Pass hooks the receiver's Received event, sends a chat line, and waits up to
 * Limit for the message before unhooking. Within bounds every await to the same ten seconds, so a
 * hung session fails with TimeoutException rather than stalling the run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Chess.Net;

namespace Chess.Tests;

/// <summary>The relay stand-in (stubs/relay.py) on a free loopback port for the tests of one class.</summary>
public sealed class RelayProcess : IDisposable
{
    public int Port { get; } = NetTests.FreePort();
    private readonly Process _process;

    public RelayProcess()
    {
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{JobTests.RepoFile("stubs/relay.py")}\" {Port}") { UseShellExecute = false })!;
        // Probes every 50 ms; once ten seconds have passed the exception filter is false, so the
        // SocketException escapes and the constructor fails.
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            // A successful connection means the relay is listening, so the constructor returns.
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (wait.ElapsedMilliseconds < 10_000) { }
        }
    }

    public void Dispose()
    {
        // Waiting for exit after Kill ensures the process has ended before its handle is disposed.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

public class NetTests : IClassFixture<RelayProcess>
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);
    private readonly RelayProcess _relay;

    public NetTests(RelayProcess relay) => _relay = relay;

    internal static int FreePort()
    {
        // Port 0 makes the OS pick an unused port, which is read back and released for the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<T> Within<T>(Task<T> task)
        => await Task.WhenAny(task, Task.Delay(Limit)) == task ? await task : throw new TimeoutException();

    /// <summary>Sends one chat line from a to b and returns what b received.</summary>
    private static async Task<JsonObject> Pass(NetSession from, NetSession to, string text)
    {
        // Continuations run asynchronously, so awaiting code does not resume inline on the thread
        // raising Received.
        var got = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnReceived(JsonObject m) => got.TrySetResult(m);
        to.Received += OnReceived;
        from.Send(new JsonObject { ["t"] = "chat", ["text"] = text });
        var msg = await Within(got.Task);
        // Unhooking keeps this handler from catching messages in later Pass calls on the same
        // session.
        to.Received -= OnReceived;
        return msg;
    }

    [Fact]
    public async Task DirectHostAndJoinExchangeLinesBothWays()
    {
        int port = FreePort();
        using var cts = new CancellationTokenSource(Limit);
        // Hosting is started but not awaited, because it completes only once the join below
        // connects.
        var hosting = NetSession.HostAsync(port, cts.Token, IPAddress.Loopback);
        using var guest = await NetSession.JoinAsync("127.0.0.1", port, cts.Token);
        using var host = await hosting;
        // Both sessions are started before any Pass sends or listens.
        host.Start(); guest.Start();
        Assert.True(host.IsHost);
        Assert.Equal("你好", (string?)(await Pass(host, guest, "你好"))["text"]);
        Assert.Equal("再见", (string?)(await Pass(guest, host, "再见"))["text"]);
    }

    [Fact]
    public async Task RelayRoomPairsAndStampsSender()
    {
        using var cts = new CancellationTokenSource(Limit);
        var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The callback hands out the room code while creating still waits for a guest to join.
        var creating = NetSession.CreateRoomAsync("127.0.0.1", _relay.Port, code.SetResult, cts.Token, "红方");
        var roomCode = await Within(code.Task);
        Assert.Matches("^[0-9]{6}$", roomCode);
        using var guest = await NetSession.JoinRoomAsync("127.0.0.1", _relay.Port, roomCode, cts.Token, "黑方");
        // Creating completes only after the guest has joined the room.
        using var host = await creating;
        host.Start(); guest.Start();
        // The relay stamps each message with the sender's role in from: host on one side, guest on
        // the other.
        Assert.Equal("host", (string?)(await Pass(host, guest, "请"))["from"]);
        Assert.Equal("guest", (string?)(await Pass(guest, host, "谢"))["from"]);
    }

    [Fact]
    public async Task CancellingAWaitingRoomEndsTheWait()
    {
        // No timeout here, so only the explicit Cancel below can end the wait.
        using var cts = new CancellationTokenSource();
        var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var creating = NetSession.CreateRoomAsync("127.0.0.1", _relay.Port, code.SetResult, cts.Token, "红方");
        await Within(code.Task);
        cts.Cancel();
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException, and Within
        // still bounds the wait.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(creating));
    }

    [Fact]
    public async Task JoinWithWrongCodeFails()
    {
        using var cts = new CancellationTokenSource(Limit);
        // ThrowsAsync demands exactly InvalidOperationException, and the message must match the
        // relay's missing-room text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            NetSession.JoinRoomAsync("127.0.0.1", _relay.Port, "000000", cts.Token, "黑方"));
        Assert.Equal("没有这个房间，请核对房间号", ex.Message);
    }
}
