using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lib.NetworkEngine.Tcp;

namespace Lib.Tests;

public class ServerTests
{
    /// <summary>
    /// Tests compare against these in order, so arrival order must match send order.
    /// </summary>
    private static readonly string[] Messages = ["first", "second message"];

    /// <summary>Sends "first", an empty frame and "second message" in two pieces, then closes.</summary>
    private static void SendFrames(int port)
    {
        using var socket = Net.Connect(port);
        socket.Send(Net.Frame(Encoding.UTF8.GetBytes(Messages[0])));
        // An empty frame produces no ReceiveMessage call, so only the two texts are expected.
        socket.Send(Net.Frame([]));
        byte[] second = Net.Frame(Encoding.UTF8.GetBytes(Messages[1]));
        // Splitting the frame makes the server join one frame from two separate reads.
        socket.Send(second[..9]);
        Thread.Sleep(100); // lets the first piece arrive on its own
        socket.Send(second[9..]);
        // Shutdown gives the server end of stream, which is what drops the session count back to
        // 0.
        socket.Shutdown(SocketShutdown.Both);
    }

    private static string[] Texts(IEnumerable<BufferData> data) =>
        data.Select(d => Encoding.UTF8.GetString(d.Buffer, 0, d.RealLength)).ToArray();

    [Theory]
    [InlineData(nameof(TcpServer))]
    [InlineData(nameof(TcpServerSync))]
    public void ServersReadFramesAndReportSessions(string server)
    {
        int port = Net.FreePort();
        var received = new ConcurrentQueue<BufferData>();
        var sessions = new ConcurrentQueue<int>();
        using IDisposable _ = server == nameof(TcpServer)
            ? new TcpServer(IPAddress.Loopback, port, "TcpServerTest.log", 4) { ReceiveMessage = received.Enqueue, SessionChange = sessions.Enqueue }
            : new TcpServerSync(IPAddress.Loopback, port, "TcpServerSyncTest.log", 4) { ReceiveMessage = received.Enqueue, SessionChange = sessions.Enqueue };

        SendFrames(port);

        // The count reaches 0 only after this session's reader ends, so every frame has been
        // handled before the asserts.
        Net.Until(() => sessions.Count == 2);
        Assert.Equal([1, 0], sessions);
        Assert.Equal(Messages, Texts(received));
        Assert.All(received, d => Assert.Equal(("127.0.0.1", "127.0.0.1"), (d.RemoteIp, d.LocalIp)));
    }

    [Fact]
    public void TcpServerReConnectMovesToTheNewPort()
    {
        // FreePort can return the same port twice, so the loop below draws again until the two
        // differ.
        int oldPort = Net.FreePort(), newPort = Net.FreePort();
        while (newPort == oldPort) newPort = Net.FreePort();
        var received = new ConcurrentQueue<BufferData>();
        using var server = new TcpServer(IPAddress.Loopback, oldPort, "TcpServerTest.log", 4) { ReceiveMessage = received.Enqueue };

        server.ReConnect(IPAddress.Loopback, newPort);

        // A refused connection proves ReConnect released the old port.
        Assert.Throws<SocketException>(() => Net.Connect(oldPort).Dispose());
        SendFrames(newPort);
        Net.Until(() => received.Count == 2);
        Assert.Equal(Messages, Texts(received));
    }

    [Fact]
    public void TcpServerExportHandsOnRawPayloads()
    {
        int port = Net.FreePort();
        var received = new ConcurrentQueue<byte[]>();
        using var server = new TcpServerExport(IPAddress.Loopback, port, "TcpServerExportTest.log", 4) { ReceiveMessage = received.Enqueue };

        SendFrames(port);

        Net.Until(() => received.Count == 2);
        Assert.Equal(Messages, received.Select(Encoding.UTF8.GetString));
    }

    [Theory]
    [InlineData(nameof(TcpServer))]
    [InlineData(nameof(TcpServerSync))]
    [InlineData(nameof(TcpServerExport))]
    public void ANewSessionFromTheSameIpReplacesTheOldAndStays(string server)
    {
        int port = Net.FreePort();
        var sessions = new ConcurrentQueue<int>();
        int received = 0;
        using IDisposable _ = server switch
        {
            nameof(TcpServer) => new TcpServer(IPAddress.Loopback, port, "ReplaceTest.log", 4) { SessionChange = sessions.Enqueue, ReceiveMessage = d => received++ },
            nameof(TcpServerSync) => new TcpServerSync(IPAddress.Loopback, port, "ReplaceTest.log", 4) { SessionChange = sessions.Enqueue, ReceiveMessage = d => received++ },
            _ => new TcpServerExport(IPAddress.Loopback, port, "ReplaceTest.log", 4) { SessionChange = sessions.Enqueue, ReceiveMessage = d => received++ },
        };
        using var older = Net.Connect(port);
        older.Send(Net.Frame([1]));
        // Waiting for the first payload makes sure the older session exists before the newer one
        // connects.
        Net.Until(() => received == 1); // the older session's reader is running

        using var newer = Net.Connect(port);

        // the newer session is added and the older one's reader closes: both report one session
        Net.Until(() => sessions.Count == 3);
        Assert.Equal(1, sessions.Last());
    }

    [Theory]
    [InlineData(nameof(TcpServer))]
    [InlineData(nameof(TcpServerSync))]
    [InlineData(nameof(TcpServerExport))]
    public void AFailedAcceptDoesNotStopTheNextClient(string server)
    {
        int port = Net.FreePort();
        var sessions = new ConcurrentQueue<int>();
        TcpSessionChange failOnce = count =>
        {
            sessions.Enqueue(count);
            // Only the first callback throws. The second accept therefore shows the server keeps
            // listening after that failure.
            if (sessions.Count == 1) throw new InvalidOperationException("the first accept fails");
        };
        using IDisposable _ = server switch
        {
            nameof(TcpServer) => new TcpServer(IPAddress.Loopback, port, "AcceptTest.log", 4) { SessionChange = failOnce },
            nameof(TcpServerSync) => new TcpServerSync(IPAddress.Loopback, port, "AcceptTest.log", 4) { SessionChange = failOnce },
            _ => new TcpServerExport(IPAddress.Loopback, port, "AcceptTest.log", 4) { SessionChange = failOnce },
        };
        using var first = Net.Connect(port);
        Net.Until(() => sessions.Count == 1);

        // A different loopback address stops this client from replacing the first one's session by
        // IP, so the count can reach 2.
        using var second = Net.Connect(port, "127.0.0.2");

        Net.Until(() => sessions.Count == 2);
        // The failed first accept still reported its count of 1.
        Assert.Equal([1, 2], sessions);
    }
}
