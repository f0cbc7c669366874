/*
 * Listens for IPv4 TCP clients and turns each client's byte stream into length-prefixed messages,
 * using the asynchronous Begin/End socket callbacks. The constructor binds the listener and starts
 * accepting. Each accepted connection becomes a Session stored by remote IP, and its receive chain
 * alternates between filling a fixed-size header buffer and a body buffer sized from that header.
 * Each complete body goes to ReceiveMessage as BufferData. A background task and the receive
 * callbacks close sessions whose socket has dropped, SessionChange reports the client count after
 * each change, and the disposedValue flag set by Dispose stops the accept chain, the receive
 * callbacks and the checker loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lib.Log;
using Lib.NetworkEngine.TCP;

namespace Lib.NetworkEngine.Tcp
{
    public class TcpServer : IDisposable
    {
        protected readonly string LogType;
        private Socket _socket;
        protected int _port;
        protected IPAddress _ipAddress;
        /// <summary>
        /// Length of each message header in bytes; DecodeCommandSize reads an Int32 from its first
        /// four bytes, so it must be at least 4.
        /// </summary>
        private readonly int _headSize;
        private readonly int _backLog;
        //收到数据的回调函数
        public TcpReceiveMessage ReceiveMessage { get; set; }
        //tcp连接和断开连接
        public TcpSessionChange SessionChange { get; set; }
        /// <summary>
        /// Keyed by the client's remote IP address only, so at most one session per IP is kept; a
        /// second connection from the same address replaces the first.
        /// </summary>
        protected ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        protected bool disposedValue = false;
        /// <summary>
        /// Lets Dispose wake the connection checker at once instead of waiting out its 60 second
        /// sleep.
        /// </summary>
        protected readonly AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Binding and the first BeginAccept happen inside the constructor, so a port already in
        /// use makes construction throw and no checker task is started.
        /// </summary>
        public TcpServer(IPAddress ip, int port, string logName, int headSize, int backLog = 2000)
        {
            LogType = logName;
            _backLog = backLog;
            _ipAddress = ip;//监听ip地址
            _port = port;//监听ip端口
            _headSize = headSize;
            Init(_ipAddress);
            Logger.Info(LogType, $"Tcp service started, ip {_ipAddress}, port : {_port}");
            // LongRunning gives the checker loop its own thread, since it sleeps for long
            // stretches and would otherwise hold a pool thread.
            Task.Factory.StartNew(CheckTcpClientConnection, TaskCreationOptions.LongRunning);
        }
       
        /// <summary>
        /// Every 60 seconds, or as soon as Dispose sets the event, scans all sessions and closes
        /// those whose socket no longer reports Connected; the loop ends once disposedValue is
        /// true.
        /// </summary>
        private void CheckTcpClientConnection()
        {
            while (!disposedValue)
            {
                try
                {
                    // Iterating the concurrent dictionary's key snapshot lets CloseSession remove
                    // entries during the loop, and TryGetValue skips keys already removed by a
                    // receive callback.
                    foreach( string sKey in _sessions.Keys)
                    {
                        // check session state
                        if(_sessions.TryGetValue(sKey, out var curSession) && !curSession.SockeClient.Connected)
                        {
                            CloseSession(curSession);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(LogType, "CheckTcpClientConnection error.", e);
                }
                _autoResetEvent.WaitOne(60000);
            }
            // The checker owns the event's disposal and does it only after leaving the loop, so
            // Dispose's earlier Set call still has a live handle to signal.
            _autoResetEvent.Dispose();
            Logger.Error(LogType, "Thread exit[CheckTcpClientConnection]");
        }

        private void Init(IPAddress ip)
        {
            // InterNetwork restricts the listener to IPv4, so the address passed in must be an
            // IPv4 address for Bind to succeed.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
            _socket.Bind(new IPEndPoint(ip, _port));//绑定ip和端口
            _socket.Listen(_backLog);//允许的最大监听数
            // Starts the accept chain: each OnAccept call posts the next BeginAccept, so only one
            // accept is pending at a time.
            _socket.BeginAccept(OnAccept, _socket);
        }
        /// <summary>
        /// Closes every session and the listener, then binds a new one on the given address and
        /// port; the checker task keeps running because disposedValue is not set.
        /// </summary>
        public void ReConnect(IPAddress ip, int port)
        {
            DisConnect();
            _ipAddress = ip;//监听ip地址
            _port = port;//监听ip端口
            Init(_ipAddress);
        }
        private void OnAccept(IAsyncResult asyncResult)
        {
            // After Dispose the chain stops here: the pending accept is completed and the new
            // client socket closed at once, and no further BeginAccept is posted.
            if (disposedValue)
            {
                Logger.Info(LogType, "[OnAccept]stop to OnAccept client.");
                try { ((Socket)asyncResult.AsyncState).EndAccept(asyncResult).Close(); } catch { }
                return;
            }
            try
            {
                Socket? server = (Socket?)asyncResult.AsyncState;
                if (server == null)
                {
                    throw new Exception("socket is null.");
                }
                Socket client = server.EndAccept(asyncResult);

                IPEndPoint? clientPoint = (IPEndPoint?)client.RemoteEndPoint;
                IPEndPoint? localPoint = (IPEndPoint?)client.LocalEndPoint;
                if (clientPoint != null && localPoint != null)
                {
                    //记录用户连接的端口和ip
                    Session session = new Session
                    {
                        SockeClient = client,
                        RemoteIp = clientPoint.Address.ToString(),
                        RemotePort = clientPoint.Port,
                        LocalIP = localPoint.Address.ToString(),
                        LocalPort = localPoint.Port,
                        InfoHeadBuffer = new byte[_headSize],
                    };

                    // If a session from the same IP already exists it is removed and closed before
                    // the new one is stored, so the newest connection from an address always wins.
                    if (_sessions.TryRemove(session.RemoteIp, out var oldSession))
                    {
                        oldSession.Close();
                    }

                    _sessions.TryAdd(session.RemoteIp, session);
                    SessionChange?.Invoke(_sessions.Count);
                    // Starts the receive chain for this client with the header phase at offset 0;
                    // the session object rides along as the async state.
                    client.BeginReceive(session.InfoHeadBuffer, 0, session.InfoHeadBuffer.Length, SocketFlags.None, ReadInfoSizeCallback, session);
                    Logger.Info(LogType, $"new client connect the server, client ip: {session.RemoteIp}, client port: {session.RemotePort}, local: {session.LocalIP},{session.LocalPort}");
                    Logger.Info(LogType, $"client count {_sessions.Count}.");
                }

                // Posted only after the new client is set up, so a failure above skips this line
                // and AcceptNext re-arms the accept instead.
                server.BeginAccept(OnAccept, _socket);
            }
            catch (SocketException socketE)
            {
                Logger.Error(LogType, $"OnAccept, SocketException, error code: {socketE.ErrorCode}", socketE);
                AcceptNext(asyncResult);
            }
            catch (Exception e)
            {
                Logger.Error(LogType, "OnAccept error.", e);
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
                // Only re-arms when the callback came from the current listener, so after
                // ReConnect a failing callback from the old socket does not post accepts on the
                // new one.
                if (!disposedValue && asyncResult.AsyncState == _socket)
                {
                    _socket.BeginAccept(OnAccept, _socket);
                }
            }
            catch (Exception e)
            {
                Logger.Error(LogType, "AcceptNext error.", e);
            }
        }
        /// <summary>
        /// 读取命令大小
        /// </summary>
        /// <param name="asyncResult"></param>
        private void ReadInfoSizeCallback(IAsyncResult asyncResult)
        {
            Session? clientInfo = null;
            try
            {
                if (disposedValue || asyncResult == null || asyncResult.AsyncState == null)
                {
                    Logger.Info(LogType, "[ReadInfoSizeCallback]disposedValue || asyncResult?.AsyncState == null, stop to receive data.");
                    return;
                }
                clientInfo = (Session)asyncResult.AsyncState;
                if (clientInfo.SockeClient == null)
                    throw new Exception("Tcp has some problem. Network stream is null.");
                // Read data from the remote device.
                int readSize = clientInfo.SockeClient.EndReceive(asyncResult);
                // A completed receive of zero bytes means the peer closed its side, so the session
                // is dropped and no further receive is posted.
                if (readSize == 0 && asyncResult.IsCompleted)
                {
                    Logger.Info(LogType, "[ReadInfoSizeCallback]Read the size is 0. Client has stop send data.");
                    CloseSession(clientInfo);
                    Logger.Info(LogType, "[ReadInfoSizeCallback]Stop session");
                    return;
                }
                // Header bytes can arrive in pieces; ReadOffset counts how many are in so far.
                // With a 4-byte header, a first read of 3 bytes sets ReadOffset to 3 and the next
                // receive asks for 1 byte at offset 3.
                if (readSize + clientInfo.ReadOffset == clientInfo.InfoHeadBuffer.Length)
                {
                    clientInfo.ReadOffset = 0;
                    // decode command
                    int nSize = DecodeCommandSize(clientInfo);
                    // A header whose value is exactly 4 yields an empty body, so the chain goes
                    // straight back to reading the next header.
                    if (nSize == 0)
                    {
                        clientInfo.SockeClient.BeginReceive(clientInfo.InfoHeadBuffer, 0, clientInfo.InfoHeadBuffer.Length, SocketFlags.None, ReadInfoSizeCallback, clientInfo);
                        return;
                    }
                    // ReadOffset was reset above, so the body read starts at the beginning of the
                    // buffer DecodeCommandSize just allocated.
                    clientInfo.SockeClient.BeginReceive(clientInfo.InfoDataBuffer, 0, clientInfo.InfoDataBuffer.Length, SocketFlags.None, ReadInfoDataCallback, clientInfo);
                }
                else
                {
                    clientInfo.ReadOffset += readSize;
                    clientInfo.SockeClient.BeginReceive(clientInfo.InfoHeadBuffer, clientInfo.ReadOffset, clientInfo.InfoHeadBuffer.Length - clientInfo.ReadOffset, SocketFlags.None, ReadInfoSizeCallback, clientInfo);
                }
            }
            catch (SocketException socketE)
            {
                Logger.Error(LogType, $"ReadInfoSizeCallback, SocketException, error code: {socketE.ErrorCode}", socketE);
                CloseSession(clientInfo);
            }
            catch (Exception e)
            {
                if (clientInfo != null)
                {
                    Logger.Error(LogType, $"ReadInfoSizeCallback error. client ip: {clientInfo.RemoteIp}, client port: {clientInfo.RemotePort},ReadOffset {clientInfo.ReadOffset}, InfoDataBufferLength {clientInfo.InfoDataBuffer?.Length}", e);
                }
                CloseSession(clientInfo);
                Logger.Info(LogType, "[ReadInfoSizeCallback]Stop session");
            }
        }
        /// <summary>
        /// 读取命令
        /// </summary>
        /// <param name="asyncResult"></param>
        private void ReadInfoDataCallback(IAsyncResult asyncResult)
        {
            Session? clientInfo = null;
            try
            {
                if (disposedValue || asyncResult == null || asyncResult.AsyncState == null)
                {
                    Logger.Info(LogType, "[ReadInfoDataCallback]disposedValue || asyncResult?.AsyncState == null, stop to receive data.");
                    return;
                }
                clientInfo = (Session)asyncResult.AsyncState;
                if (clientInfo.SockeClient == null)
                    throw new Exception("Tcp has some problem. Network stream is null.");
                // Read data from the remote device.
                int readSize = clientInfo.SockeClient.EndReceive(asyncResult);
                if (readSize == 0 && asyncResult.IsCompleted)
                {
                    Logger.Info(LogType, "[ReadInfoDataCallback]Read the size is 0. Client has stop send data.");
                    CloseSession(clientInfo);
                    Logger.Info(LogType, "[ReadInfoDataCallback]Stop session");
                    return;
                }
                // Same piecewise accumulation as the header phase, but against InfoDataBuffer,
                // whose length was set from the last header.
                if (readSize + clientInfo.ReadOffset == clientInfo.InfoDataBuffer.Length)
                {
                    // decode command
                    DecodeCommand(clientInfo);

                    // ReadOffset is shared by both phases and must be back at 0 before the next
                    // header read begins at offset 0.
                    clientInfo.ReadOffset = 0;
                    // wait next command
                    clientInfo.SockeClient.BeginReceive(clientInfo.InfoHeadBuffer, 0, clientInfo.InfoHeadBuffer.Length, SocketFlags.None, ReadInfoSizeCallback, clientInfo);
                }
                else
                {
                    clientInfo.ReadOffset += readSize;
                    clientInfo.SockeClient.BeginReceive(clientInfo.InfoDataBuffer, clientInfo.ReadOffset, clientInfo.InfoDataBuffer.Length - clientInfo.ReadOffset, SocketFlags.None, ReadInfoDataCallback, clientInfo);
                }
            }
            catch (SocketException socketE)
            {
                Logger.Error(LogType, $"ReadInfoDataCallback, SocketException, error code: {socketE.ErrorCode}", socketE);
                CloseSession(clientInfo);
            }
            catch (Exception e)
            {
                if (clientInfo != null)
                {
                    Logger.Error(LogType, $"ReadInfoDataCallback error. client ip: {clientInfo.RemoteIp}, client port: {clientInfo.RemotePort}", e);
                }
                CloseSession(clientInfo);
                Logger.Info(LogType, "[ReadInfoDataCallback]Stop session");
            }
        }
        /// <summary>
        /// Closes the session's socket and removes it from the map, then reports the new count
        /// through SessionChange.
        /// </summary>
        private void CloseSession(Session? session)
        {
            session.Close();

            if (_sessions != null)
            {
                // Removing by key and value deletes the entry only if it still holds this session,
                // so closing a replaced session cannot evict the newer session from the same IP.
                _sessions.TryRemove(new KeyValuePair<string, Session>(session.RemoteIp, session));

                SessionChange?.Invoke(_sessions.Count);
                Logger.Info(LogType, $"remove client ip: {session.RemoteIp}, client port: {session.RemotePort}");
                Logger.Info(LogType, $"client count {_sessions.Count}.");
            }
        }
        /// <summary>
        /// 协议头解析
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        protected virtual int DecodeCommandSize(Session session)
        {
            // The header's first four bytes hold the total message length in the machine's byte
            // order, header included; BitConverter reads no further than that.
            int nSize = BitConverter.ToInt32(session.InfoHeadBuffer, 0);

            // The length counts the four-byte size field, so subtracting 4 gives the body size: a
            // header value of 104 leaves a 100-byte body.
            nSize -= 4;
            // A fresh array per message means the buffer handed to ReceiveMessage is not
            // overwritten by the next message from the same client.
            session.InfoDataBuffer = new byte[nSize];
            return nSize;
        }
        /// <summary>
        /// 拿到数据
        /// </summary>
        /// <param name="session"></param>
        protected virtual void DecodeCommand(Session session)
        {
            // RealLength and ShouldLength are both the body length, because a body is only decoded
            // once its buffer is completely filled.
            BufferData data = new BufferData
            {
                Buffer = session.InfoDataBuffer,
                RealLength = session.InfoDataBuffer.Length,
                RemoteIp = session.RemoteIp,
                LocalIp = session.LocalIP,
            };
            data.ShouldLength = data.RealLength;
            ReceiveMessage?.Invoke(data);
        }
        /// <summary>
        /// 断开连接关闭服务器
        /// </summary>
        private void DisConnect()
        {
            //关闭客户端连接
            StopSession();
            // Sessions are closed first, then the listener is shut down and closed; each step
            // swallows its own exception so Close still runs if Shutdown fails.
            try
            {
                // 关闭Socket之前，先把数据发送出去
                _socket?.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
            try
            {
                _socket?.Close();
            }
            catch
            {
            }
            Logger.Info(LogType, $"DisConnect tcp server.");
        }

        public void StopSession()
        {
            try
            {
                foreach (string sKey in _sessions.Keys)
                {
                    if (_sessions.TryGetValue(sKey, out var client))
                    {
                        client?.Close();
                    }
                }
                // Clear runs after every session is closed, and SessionChange is then told the
                // count, which is normally 0.
                _sessions.Clear();
                SessionChange?.Invoke(_sessions.Count);
                Logger.Info(LogType, "Stop sessions.");
            }
            catch (Exception ex)
            {
                Logger.Error(LogType, $"Stop sessions. error", ex);
            }
        }
        private void Dispose(bool disposing)
        {
            try
            {
                if (disposedValue) return;
                // The flag is set before anything is torn down, so callbacks that fire during
                // teardown see it and stop instead of posting new receives or accepts.
                disposedValue = true;
                // Wakes the checker so it leaves its loop and disposes the event without waiting
                // up to 60 seconds.
                _autoResetEvent.Set();
                if (disposing)
                {
                    DisConnect();
                }
                ReceiveMessage = null;
                Logger.Info(LogType, "Destroy system at " + _ipAddress?.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error(LogType, "Dispose Process" + _ipAddress?.ToString(), ex);
            }
        }
        public virtual void Dispose()
        {
            Dispose(true);
        }
    }
}
