/*
 * Listens for TCP clients on a given address and port, keeps one session per remote IP address,
 * and reads length-prefixed messages from each client on its own long-running task. The
 * constructor binds the socket and starts an asynchronous accept chain: each OnAccept completion
 * registers the new client's session, starts RecvAsync for it and queues the next accept. A
 * separate monitor loop checks every session about every six seconds and closes disconnected ones.
 * Each message is read in two phases that share the session's ReadOffset: ReadDataSize fills the
 * fixed-size head buffer and DecodeCommandSize allocates the data buffer, then ReadData fills it
 * and DecodeCommand hands it to ReceiveMessage. Setting disposedValue stops the loops and the
 * accept chain.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Lib.NetworkEngine.TCP;
using Lib.Log;

namespace Lib.NetworkEngine.Tcp;

/// <summary>
/// TCP同步服务
/// </summary>
public class TcpServerSync : IDisposable
{
    #region 变量

    protected readonly string LogType;
    private Socket _socket;
    protected int _port;
    protected IPAddress _ipAddress;

    /// <summary>
    /// Keyed by the remote IP string without the port, so a second connection from the same address
    /// replaces the first one in OnAccept.
    /// </summary>
    protected ConcurrentDictionary<string, Session> _sessions =
        new ConcurrentDictionary<string, Session>();

    /// <summary>
    /// Paces the monitor loop; Dispose sets it so the loop wakes early and sees disposedValue
    /// instead of waiting out the full interval.
    /// </summary>
    protected readonly System.Threading.AutoResetEvent _autoResetEvent = new(false);
    /// <summary>
    /// Length of each session's head buffer; DecodeCommandSize reads an Int32 at offset 0, so it
    /// must be at least 4.
    /// </summary>
    private readonly int _headSize;
    private readonly int _backLog;
    /// <summary>
    /// Checked by every loop and by the accept callbacks; once set to true it is never cleared.
    /// </summary>
    protected bool disposedValue = false;
    #endregion

    #region 初始
    /// <summary>
    /// Binds and listens synchronously, so a bind or listen failure throws out of the constructor
    /// before the monitor task is started.
    /// </summary>
    public TcpServerSync(IPAddress ip, int port, string logName, int headSize, int backLog = 2000)
    {
        LogType = logName; _backLog = backLog;
        _ipAddress = ip; _port = port; _headSize = headSize;
        Init(_ipAddress);
        Logger.Info(LogType, $"Tcp service started, ip {_ipAddress}, port : {_port}");
        // LongRunning because the monitor blocks in WaitOne for the whole life of the server.
        Task.Factory.StartNew(CheckTcpClientConnection, TaskCreationOptions.LongRunning);
    }
    #endregion
    #region 反应器
    public TcpReceiveMessage ReceiveMessage { get; set; }

    public TcpSessionChange SessionChange { get; set; }

    private void CheckTcpClientConnection()
    {
        while (!disposedValue)
        {
            try
            {
                // Keys returns a snapshot, and TryGetValue skips entries that another thread
                // removed after the snapshot was taken.
                foreach (var key in _sessions.Keys)
                {
                    if (_sessions.TryGetValue(key, out var client))
                    {
                        if (!client.SockeClient.Connected)
                        {
                            CloseSession(client);
                        }
                    }
                }
            }
            catch (SocketException exception)
            {
                Logger.Error(LogType, $"CheckTcpClientConnection, SocketException, error code: {exception.ErrorCode}", exception);
            }
            catch (Exception exception)
            {
                Logger.Error(LogType, "CheckTcpClientConnection error.", exception);
            }

            _autoResetEvent.WaitOne(6000);
        }
        // The event is disposed here, by the monitor thread after it exits, rather than in
        // Dispose, which still calls Set on it.
        _autoResetEvent.Dispose();
        Logger.Error(LogType, "Thread exit[CheckTcpClientConnection]");
    }
    private void Init(IPAddress ip)
    {
        // A new IPv4 socket is created on every call, which ReConnect relies on after DisConnect
        // has closed the previous one; ip must therefore be an IPv4 address.
        _socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
        _socket.Bind(new IPEndPoint(ip, _port));
        _socket.Listen(_backLog);
        // Starts the accept chain; every OnAccept completion queues the next BeginAccept itself.
        _socket.BeginAccept(OnAccept, _socket);
    }
    /// <summary>
    /// Closes all sessions and the listening socket, then binds again on the new address and port
    /// with a fresh socket.
    /// </summary>
    public void ReConnect(IPAddress ip, int port)
    {
        DisConnect();
        _ipAddress = ip;
        _port = port;
        Init(_ipAddress);
    }
    private void OnAccept(IAsyncResult asyncResult)
    {
        if (disposedValue)
        {
            Logger.Info(LogType, "[OnAccept]stop to OnAccept client.");
            // Once disposed, the pending accept is completed and the accepted client closed at
            // once; failures are ignored because the listener may already be closed.
            try { ((Socket)asyncResult.AsyncState).EndAccept(asyncResult).Close(); } catch { }
            return;
        }

        try
        {
            if (asyncResult.AsyncState is not Socket socket)
            {
                throw new Exception("socket is null.");
            }

            var client = socket.EndAccept(asyncResult);
            // A session is created only when both endpoints are IPEndPoint; otherwise the accepted
            // socket is not stored and accepting just continues.
            if (client.RemoteEndPoint is IPEndPoint clientPoint && client.LocalEndPoint is IPEndPoint localPoint)
            {
                var session = new Session
                {
                    SockeClient = client,
                    RemoteIp = clientPoint.Address.ToString(),
                    RemotePort = clientPoint.Port,

                    LocalIP = localPoint.Address.ToString(),
                    LocalPort = localPoint.Port,
                    InfoHeadBuffer = new byte[_headSize]
                };
                // Closing the old session under the same key keeps at most one live session per
                // remote address.
                if (_sessions.TryRemove(session.RemoteIp, out var oldSession))
                {
                    oldSession.Close();
                };
                _sessions.TryAdd(session.RemoteIp, session);
                // SessionChange receives the current number of sessions after each change.
                SessionChange?.Invoke(_sessions.Count);

                // RecvAsync starts its reading task and returns at its first await, so OnAccept
                // does not block on this client.
                RecvAsync(session);
                Logger.Info(LogType, $"new client connect the server, client ip: {session.RemoteIp}, client port: {session.RemotePort}, local: {session.LocalIP},{session.LocalPort}");
                Logger.Info(LogType, $"client count {_sessions.Count}.");
            }
            socket.BeginAccept(OnAccept, _socket);
        }
        catch (SocketException exception)
        {
            Logger.Error(LogType, $"OnAccept, SocketException, error code: {exception.ErrorCode}", exception);
            // Restarting the accept through AcceptNext keeps one failed accept from ending the
            // listener.
            AcceptNext(asyncResult);
        }
        catch (Exception exception)
        {
            Logger.Error(LogType, "OnAccept error.", exception);
            AcceptNext(asyncResult);
        }
    }
    /// <summary>
    /// 接收客户端失败后，继续监听下一个客户端
    /// </summary>
    /// <param name="asyncResult"></param>
    private void AcceptNext(IAsyncResult asyncResult)
    {
        try
        {
            // Comparing against the current _socket means a failed accept on a listener already
            // replaced by ReConnect does not re-arm anything.
            if (!disposedValue && asyncResult.AsyncState == _socket)
            {
                _socket.BeginAccept(OnAccept, _socket);
            }
        }
        catch (Exception exception)
        {
            Logger.Error(LogType, "AcceptNext error.", exception);
        }
    }
    /// <summary>
    /// Reads one framed message per loop pass on a dedicated task; exceptions are caught inside the
    /// task, so none reach the async void caller.
    /// </summary>
    private async void RecvAsync(Session session)
    {
        await Task.Factory.StartNew(() =>
        {
            try
            {
                Logger.Info(LogType, $"[RecvAsync]start thread");
                while (!disposedValue && session.SockeClient != null)
                {
                    int dataSize = ReadDataSize(session);
                    // A size of 0 comes back after the peer closed or a read failed and
                    // CloseSession ran; the loop then rechecks its condition.
                    if (dataSize > 0)
                    {
                        ReadData(session);
                    }
                    else
                    {
                        Logger.Info(LogType, $"[RecvAsync]data size is {dataSize}");
                    }
                }
                Logger.Info(LogType, $"[RecvAsync]exit thread");
            }
            catch (SocketException exception)
            {
                Logger.Error(LogType, $"RecvAsync, SocketException, error code: {exception.ErrorCode}", exception);
            }
            catch (Exception exception)
            {
                Logger.Error(LogType, "RecvAsync error. hand session error!!!", exception);
            }
        }, TaskCreationOptions.LongRunning);
    }
    /// <summary>
    /// Repeats Receive until the head buffer is full, keeping partial progress in
    /// session.ReadOffset; with a 4-byte head, a first Receive of 3 bytes sets ReadOffset to 3 and
    /// the next call asks for the last byte.
    /// </summary>
    private int ReadDataSize(Session session)
    {
        int dataSize = 0;
        while (!disposedValue && session.SockeClient != null)
        {
            try
            {
                var size = session.SockeClient.Receive(session.InfoHeadBuffer, session.ReadOffset,
                            session.InfoHeadBuffer.Length - session.ReadOffset, SocketFlags.None);
                // Receive returning 0 means the peer shut down its side of the connection.
                if (size == 0)
                {
                    dataSize = 0;
                    Logger.Info(LogType, "[RecvAsync]Read the size is 0. Client has stop send data.");
                    CloseSession(session);
                    break;
                }

                if ((size + session.ReadOffset) == session.InfoHeadBuffer.Length)
                {
                    // Reset before decoding so ReadData starts filling the data buffer at offset
                    // 0.
                    session.ReadOffset = 0;
                    dataSize = DecodeCommandSize(session);
                    break;
                }
                else
                {
                    session.ReadOffset += size;
                }
            }
            catch (SocketException exception)
            {
                dataSize = 0;
                Logger.Error(LogType, $"ReadDataSize, SocketException, error code: {exception.ErrorCode}", exception);
                CloseSession(session);
            }
            catch (Exception exception)
            {
                dataSize = 0;
                Logger.Error(LogType, $"ReadDataSize error. client ip: {session.RemoteIp}, client port: {session.RemotePort}, ReadOffset {session.ReadOffset}", exception);
                CloseSession(session);
            }
        }
        return dataSize;
    }
    /// <summary>
    /// Same accumulation as ReadDataSize, but over the data buffer that DecodeCommandSize just
    /// sized; the frame is handed on only when the buffer is completely filled.
    /// </summary>
    private void ReadData(Session session)
    {
        while (!disposedValue && session.SockeClient != null)
        {
            try
            {
                var size = session.SockeClient.Receive(session.InfoDataBuffer, session.ReadOffset,
                    session.InfoDataBuffer.Length - session.ReadOffset, SocketFlags.None);

                if (size == 0)
                {
                    Logger.Info(LogType, "[RecvAsync]Read the size is 0. Client has stop send data.");
                    CloseSession(session);
                    break;
                }

                if ((size + session.ReadOffset) == session.InfoDataBuffer.Length)
                {
                    session.ReadOffset = 0;
                    DecodeCommand(session);
                    break;
                }
                else
                {
                    session.ReadOffset += size;
                }
            }
            catch (SocketException exception)
            {
                Logger.Error(LogType, $"ReadData, SocketException, error code: {exception.ErrorCode}", exception);
                CloseSession(session);
            }
            catch (Exception exception)
            {
                Logger.Error(LogType, $"ReadData error. client ip: {session.RemoteIp}, client port: {session.RemotePort}", exception);
                CloseSession(session);
            }
        }
    }
    /// <summary>
    /// Removing by key and value deletes the entry only if it still holds this session, so closing
    /// a session that was replaced from the same IP leaves its newer successor in place.
    /// </summary>
    private void CloseSession(Session session)
    {
        session.Close();
        if (_sessions != null)
        {
            _sessions.TryRemove(new KeyValuePair<string, Session>(session.RemoteIp, session));
            SessionChange?.Invoke(_sessions.Count);
            Logger.Info(LogType, $"remove client ip: {session.RemoteIp}, client port: {session.RemotePort}");
            Logger.Info(LogType, $"client count {_sessions.Count}.");
        }
    }
    /// <summary>
    /// Reads the head's first Int32 in the machine's byte order and subtracts 4; a head value of
    /// 104 gives a 100-byte data buffer. A new array is allocated for every frame.
    /// </summary>
    protected virtual int DecodeCommandSize(Session session)
    {
        int dataSize = BitConverter.ToInt32(session.InfoHeadBuffer, 0) - 4;
        session.InfoDataBuffer = new byte[dataSize];
        return dataSize;
    }
    /// <summary>
    /// Because the data buffer is allocated per frame, the handler receives an array that later
    /// frames do not overwrite; ShouldLength equals RealLength because the buffer is exactly the
    /// frame size.
    /// </summary>
    protected virtual void DecodeCommand(Session session)
    {
        var data = new BufferData
        {
            Buffer = session.InfoDataBuffer,
            RealLength = session.InfoDataBuffer.Length,
            RemoteIp = session.RemoteIp,
            LocalIp = session.LocalIP,
        };
        data.ShouldLength = data.RealLength;
        ReceiveMessage?.Invoke(data);
    }
    #endregion
    #region 析构

    /// <summary>
    /// Sessions are closed before the listening socket is shut down and closed; errors from either
    /// step are ignored.
    /// </summary>
    private void DisConnect()
    {
        // Close server.
        StopSession();
        //端口被释放
        try { _socket?.Shutdown(SocketShutdown.Both); } catch { }
        try { _socket?.Close(); } catch { }

        Logger.Info(LogType, $"DisConnect tcp server.");
    }
    /// <summary>
    /// Closes every session, empties the dictionary and reports the count after clearing; the
    /// listening socket stays open, so new clients can still connect.
    /// </summary>
    public void StopSession()
    {
        try
        {
            foreach (var key in _sessions.Keys)
            {
                if (_sessions.TryGetValue(key, out var client))
                {
                    client?.Close();
                }
            }
            _sessions.Clear();
            SessionChange?.Invoke(_sessions.Count);

            Logger.Info(LogType, $"Stop sessions.");
        }
        catch (Exception e)
        {
            Logger.Error(LogType, "Stop sessions. error", e);
        }
    }
    /// <summary>
    /// disposedValue is set first so every loop and callback stops, and the event is set so the
    /// monitor exits without waiting up to six seconds.
    /// </summary>
    private void Dispose(bool disposing)
    {
        try
        {
            if (!disposedValue)
            {
                disposedValue = true;
                _autoResetEvent.Set();
                if (disposing)
                {
                    DisConnect();
                }
                // Only ReceiveMessage is cleared; SessionChange stays attached.
                ReceiveMessage = null;
                Logger.Info(LogType, $"Destroy system at " + _ipAddress);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(LogType, "Dispose Process" + _ipAddress, ex);
        }
    }


    public virtual void Dispose()
    {
        // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”中。
        Dispose(disposing: true);
    }
    #endregion
}
