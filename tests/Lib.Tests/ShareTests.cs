using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lib.NetworkEngine.Tcp;

namespace Lib.Tests;

public class ShareTests
{
    /// <summary>
    /// 3000 bytes whose values run 0 to 255 and wrap, so a dropped or reordered chunk fails the
    /// equality check.
    /// </summary>
    private static readonly byte[] Big = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>The client's buffers are reused in a cycle, so each payload is copied as it arrives.</summary>
    private static TcpReceiveMessage Into(ConcurrentQueue<(string RemoteIp, byte[] Payload)> queue) =>
        data => queue.Enqueue((data.RemoteIp, data.Buffer[..data.RealLength]));

    private static byte[] ReadExactly(Socket socket, int count)
    {
        byte[] buffer = new byte[count];
        // Receive can return fewer bytes than asked for, so the loop reads until count bytes are
        // in.
        for (int read = 0; read < count;)
        {
            read += socket.Receive(buffer, read, count - read, SocketFlags.None);
        }
        return buffer;
    }

    [Fact]
    public void ShareServiceAndClientSendBothWays()
    {
        int port = Net.FreePort();
        var atService = new ConcurrentQueue<(string RemoteIp, byte[] Payload)>();
        var atClient = new ConcurrentQueue<(string RemoteIp, byte[] Payload)>();
        int sessions = 0;
        using var service = new TcpShareService(IPAddress.Loopback, port, "ShareServiceTest.log")
        {
            ReceiveMessage = Into(atService),
            SessionChange = count => sessions = count,
        };
        using var client = new TcpShareClient(IPAddress.Loopback, port, "ShareClientTest.log") { ReceiveMessage = Into(atClient) };
        // Both sides must see the connection before sending, so the first message reaches a live
        // session.
        Net.Until(() => client.IsConnected && sessions == 1);

        client.SendMsg(Bytes("one"));
        client.SendMsg(Bytes("two"));
        Net.Until(() => atService.Count == 2);
        // The service reports the client's address and keeps the messages in send order.
        Assert.Equal([("127.0.0.1", "one"), ("127.0.0.1", "two")], atService.Select(m => (m.RemoteIp, Encoding.UTF8.GetString(m.Payload))));

        // The third argument selects the session by remote IP.
        Assert.True(service.SendMsg(Big, "big", "127.0.0.1"));
        Net.Until(() => atClient.Count == 1);
        Assert.Equal("127.0.0.1", atClient.Single().RemoteIp);
        Assert.Equal(Big, atClient.Single().Payload);

        // A second address gives a second session instead of replacing the client's one.
        using var peer = Net.Connect(port, "127.0.0.2");
        Net.Until(() => sessions == 2);
        // An empty IP sends to every session, so both the client and the raw peer receive it.
        Assert.True(service.SendMsg(Bytes("all"), "all", ""));
        Net.Until(() => atClient.Count == 2);
        Assert.Equal(Bytes("all"), atClient.Last().Payload);
        // The raw peer gets the whole frame: 11 bytes, made of the 3 payload bytes plus 8 of
        // framing.
        Assert.Equal(Net.ShareFrame(Bytes("all")), ReadExactly(peer, 11));
    }

    [Fact]
    public void ShareServiceSyncAndClientSyncSendBothWays()
    {
        int port = Net.FreePort();
        var atService = new ConcurrentQueue<(string RemoteIp, byte[] Payload)>();
        var atClient = new ConcurrentQueue<(string RemoteIp, byte[] Payload)>();
        int sessions = 0;
        using var service = new TcpShareServiceSync(IPAddress.Loopback, port, "ShareServiceSyncTest.log")
        {
            ReceiveMessage = Into(atService),
            SessionChange = count => sessions = count,
        };
        using var client = new TcpShareClientSync(IPAddress.Loopback, port, "ShareClientSyncTest.log") { ReceiveMessage = Into(atClient) };
        Net.Until(() => client.IsConnected && sessions == 1);

        client.SendMsg(Bytes("one"));
        client.SendMsg(Bytes("two"));
        Net.Until(() => atService.Count == 2);
        Assert.Equal([("127.0.0.1", "one"), ("127.0.0.1", "two")], atService.Select(m => (m.RemoteIp, Encoding.UTF8.GetString(m.Payload))));

        Assert.True(service.SendMsg(Big, "big", "127.0.0.1"));
        Net.Until(() => atClient.Count == 1);
        Assert.Equal("127.0.0.1", atClient.Single().RemoteIp);
        Assert.Equal(Big, atClient.Single().Payload);

        // Disposing the service must drop the client. After that, SendMsg returns false.
        service.Dispose();
        Net.Until(() => !client.IsConnected);
        Assert.False(client.SendMsg(Bytes("lost")));
    }

    [Fact]
    public void ShareServiceDropsASessionWithABadHeader()
    {
        int port = Net.FreePort();
        // A unique log name means the log check below sees only this test's lines.
        string logName = $"BadHeader-{Guid.NewGuid()}.log";
        var atService = new ConcurrentQueue<BufferData>();
        var sessions = new ConcurrentQueue<int>();
        using var service = new TcpShareService(IPAddress.Loopback, port, logName)
        {
            ReceiveMessage = atService.Enqueue,
            SessionChange = sessions.Enqueue,
        };
        using var peer = Net.Connect(port);

        // Both frames go in one send. The first is delivered, then the second frame's changed
        // header ends the session.
        peer.Send([.. Net.ShareFrame(Bytes("good")), .. Net.ShareFrame(Bytes("bad"), 0x12345678)]);

        Net.Until(() => sessions.Count == 2 && atService.Count == 1);
        Assert.Equal([1, 0], sessions);
        // The whole Buffer is compared, so this expects it to hold exactly the payload.
        Assert.Equal("good", Encoding.UTF8.GetString(atService.Single().Buffer));
        Assert.Contains("Bad Header Received", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Log", logName)));
    }

    [Fact]
    public void ShareClientReconnectsToANewService()
    {
        int port = Net.FreePort();
        var events = new ConcurrentQueue<bool>();
        var atService = new ConcurrentQueue<BufferData>();
        // Not in a using block, because it is disposed partway through the test.
        var first = new TcpShareService(IPAddress.Loopback, port, "ShareReconnectTest.log");
        using var client = new TcpShareClient(IPAddress.Loopback, port, "ShareReconnectTest.log");
        client.ConnectedEvent = (ip, connected) => events.Enqueue(connected);
        Net.Until(() => client.IsConnected);

        first.Dispose();
        Net.Until(() => events.Contains(false));
        Assert.False(client.SendMsg(Bytes("lost")));
        using var second = new TcpShareService(IPAddress.Loopback, port, "ShareReconnectTest.log") { ReceiveMessage = atService.Enqueue };

        // SkipWhile passes over the true events from before the drop, so this waits for a
        // reconnect. The longer timeout allows for retries.
        Net.Until(() => events.SkipWhile(connected => connected).Contains(true), 20000);
        client.SendMsg(Bytes("again"));
        Net.Until(() => atService.Count == 1);
    }

    [Fact]
    public void ShareClientSyncDisposeClosesItsSession()
    {
        int port = Net.FreePort();
        var sessions = new ConcurrentQueue<int>();
        using var service = new TcpShareService(IPAddress.Loopback, port, "ShareDisposeTest.log") { SessionChange = sessions.Enqueue };
        // Not in a using block, because the test disposes it explicitly below.
        var client = new TcpShareClientSync(IPAddress.Loopback, port, "ShareDisposeTest.log");
        Net.Until(() => client.IsConnected && sessions.Count == 1);

        client.Dispose();

        Net.Until(() => sessions.Count == 2);
        // Disposing the client must close its session on the service, taking the count from 1 to
        // 0.
        Assert.Equal([1, 0], sessions);
    }
}
