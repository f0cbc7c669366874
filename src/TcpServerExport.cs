/*
 * Runs the same IPv4 length-prefixed TCP listener as TcpServer, but each accepted client is read
 * on its own long-running task with blocking Receive calls instead of receive callbacks.
 * Accepting, the per-IP session map, the checker loop, reconnecting and disposal follow the same
 * steps. ReadDataSize fills the header and sizes the body buffer, then ReadData fills that buffer
 * and hands the raw byte array to ReceiveMessage. Both read loops stop once disposedValue is set
 * or the session's socket reference is null.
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
    public class TcpServerExport : IDisposable
    {
        protected readonly string LogType;
        private Socket _socket;
        protected int _port;
        protected IPAddress _ipAddress;
        private readonly int _headSize;
        private readonly int _backLog;
        //收到数据的回调函数
        public TcpReceiveExportMessage ReceiveMessage { get; set; }
        //tcp连接和断开连接
        public TcpSessionChange SessionChange { get; set; }
        protected ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        protected bool disposedValue = false;
        /// <summary>
        /// Set by Dispose to wake the checker early; the checker disposes it after its loop ends.
        /// </summary>
        private readonly AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        public TcpServerExport(IPAddress ip, int port, string logName, int headSize, int backLog = 2000)
        {
            LogType = logName;
            _backLog = backLog;
            _ipAddress = ip;//监听ip地址
            _port = port;//监听ip端口
            _headSize = headSize;
            Init(_ipAddress);
            Logger.Info(LogType, $"Tcp service started, ip {_ipAddress}, port : {_port}");
            Task.Factory.StartNew(CheckTcpClientConnection, TaskCreationOptions.LongRunning);
        }

        private void CheckTcpClientConnection()
        {
            while (!disposedValue)
            {
                try
                {
                    foreach (string sKey in _sessions.Keys)
                    {
                        // check session state
                        if (_sessions.TryGetValue(sKey, out var curSession) && !curSession.SockeClient.Connected)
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
            _autoResetEvent.Dispose();
            Logger.Error(LogType, "Thread exit[CheckTcpClientConnection]");
        }

        private void Init(IPAddress ip)
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
            // Enlarges the listener's receive buffer to 10 MiB (10485760 bytes).
            _socket.ReceiveBufferSize = 10485760;
            _socket.Bind(new IPEndPoint(ip, _port));//绑定ip和端口
            _socket.Listen(_backLog);//允许的最大监听数
            _socket.BeginAccept(OnAccept, _socket);
        }
        public void ReConnect(IPAddress ip, int port)
        {
            DisConnect();
            _ipAddress = ip;//监听ip地址
            _port = port;//监听ip端口
            Init(_ipAddress);
        }
        private void OnAccept(IAsyncResult asyncResult)
        {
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

                    if (_sessions.TryRemove(session.RemoteIp, out var oldSession))
                    {
                        oldSession.Close();
                    }

                    _sessions.TryAdd(session.RemoteIp, session);
                    SessionChange?.Invoke(_sessions.Count);
                    // Starts the blocking read loop for this client on its own task; the call
                    // returns at once, so the accept chain continues without waiting for any data.
                    RecvAsync(session);
                    Logger.Info(LogType, $"new client connect the server, client ip: {session.RemoteIp}, client port: {session.RemotePort}, local: {session.LocalIP},{session.LocalPort}");
                    Logger.Info(LogType, $"client count {_sessions.Count}.");
                }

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
        /// async void with all work inside a caught block, so a failure in the read loop is logged
        /// here rather than reaching the caller.
        /// </summary>
        private async void RecvAsync(Session session)
        {
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    Logger.Info(LogType, "[RecvAsync]start thread");
                    // Alternates header and body reads for the life of the connection, with each
                    // session holding one thread.
                    while (!disposedValue && session.SockeClient != null)
                    {
                        int dataSize = ReadDataSize(session);
                        // A size of 0 comes from a closed connection, a read error or a header
                        // value of 4 with an empty body; none of these calls ReadData, and the
                        // loop condition decides whether to keep reading.
                        if (dataSize > 0)
                        {
                            ReadData(session);
                        }
                        else
                        {
                            Logger.Info(LogType, $"[RecvAsync]data size is {dataSize}");
                        }
                    }

                    Logger.Info(LogType, "[RecvAsync]exit thread");
                }
                catch (Exception e)
                {
                    Logger.Error(LogType, "RecvAsync error. hand session error!!!", e);
                }
            }, TaskCreationOptions.LongRunning);
        }
        /// <summary>
        /// Blocks until a full header is in InfoHeadBuffer, then returns the body size from
        /// DecodeCommandSize; returns 0 when the peer closes the connection.
        /// </summary>
        private int ReadDataSize(Session session)
        {
            int dataSize = 0;
            while (!disposedValue && session.SockeClient != null)
            {
                try
                {
                    // Reads only the header bytes still missing, starting at ReadOffset, so a
                    // header split across several receives is joined in place.
                    int readSize = session.SockeClient.Receive(session.InfoHeadBuffer, session.ReadOffset, session.InfoHeadBuffer.Length - session.ReadOffset, SocketFlags.None);

                    // A blocking Receive returning 0 means the peer closed its side, so the
                    // session is closed and 0 is returned.
                    if (readSize == 0)
                    {
                        dataSize = 0;
                        Logger.Info(LogType, "[RecvAsync]Read the size is 0. Client has stop send data.");
                        CloseSession(session);
                        break;
                    }
                    // With a 4-byte header, reads of 1 and then 3 bytes leave ReadOffset at 1
                    // after the first pass and complete the header on the second.
                    if (readSize + session.ReadOffset == session.InfoHeadBuffer.Length)
                    {
                        session.ReadOffset = 0;
                        // decode command
                        dataSize = DecodeCommandSize(session);
                        break;
                    }
                    else
                    {
                        // Partial header: the offset advances and the loop issues another Receive
                        // for the remainder.
                        session.ReadOffset += readSize;
                    }
                }
                catch (SocketException socketE)
                {
                    dataSize = 0;
                    Logger.Error(LogType, $"ReadDataSize, SocketException, error code: {socketE.ErrorCode}", socketE);
                    CloseSession(session);
                }
                catch (Exception e)
                {
                    dataSize = 0;
                    Logger.Error(LogType, $"ReadDataSize error. client ip: {session.RemoteIp}, client port: {session.RemotePort}, ReadOffset {session.ReadOffset}", e);
                    CloseSession(session);
                }
            }

            return dataSize;
        }
        /// <summary>
        /// Blocks until InfoDataBuffer is full, then hands it to DecodeCommand; it runs only after
        /// ReadDataSize has sized that buffer.
        /// </summary>
        private void ReadData(Session session)
        {
            while (!disposedValue && session.SockeClient != null)
            {
                try
                {
                    int readSize = session.SockeClient.Receive(session.InfoDataBuffer, session.ReadOffset, session.InfoDataBuffer.Length - session.ReadOffset, SocketFlags.None);
                    if (readSize == 0)
                    {
                        Logger.Info(LogType, $"[RecvAsync]Read the size is 0. Client has stop send data.");
                        CloseSession(session);
                        break;
                    }
                    // The body is complete once the bytes received so far fill the buffer
                    // allocated from the header.
                    if (readSize + session.ReadOffset == session.InfoDataBuffer.Length)
                    {
                        // The offset is reset before delivery here, so the next header read starts
                        // at 0 even if the callback throws.
                        session.ReadOffset = 0;
                        // decode command
                        DecodeCommand(session.InfoDataBuffer);
                        break;
                    }
                    else
                    {
                        session.ReadOffset += readSize;
                    }
                }
                catch (SocketException socketE)
                {
                    Logger.Error(LogType, $"ReadData, SocketException, error code: {socketE.ErrorCode}", socketE);
                    CloseSession(session);
                }
                catch (Exception e)
                {
                    Logger.Error(LogType, $"ReadData error. client ip: {session.RemoteIp}, client port: {session.RemotePort}", e);
                    CloseSession(session);
                }
            }
        }
        /// <summary>
        /// Closes the socket, removes the session only if the map still holds this instance for its
        /// IP, and reports the new count.
        /// </summary>
        private void CloseSession(Session? session)
        {
            session.Close();

            if (_sessions != null)
            {
                // Matching on both key and value keeps a newer session from the same IP in the map
                // when an older one is closed.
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
            // Reads the total message length, header included, from the first four header bytes in
            // the machine's byte order.
            int nSize = BitConverter.ToInt32(session.InfoHeadBuffer, 0);

            // A header value of 104 gives a 100-byte body; a value of 4 gives an empty body and a
            // return of 0.
            nSize -= 4;
            session.InfoDataBuffer = new byte[nSize];
            return nSize;
        }
        /// <summary>
        /// 拿到数据
        /// </summary>
        /// <param name="data"></param>
        protected virtual void DecodeCommand(byte[] data)
        {
            // Only the body bytes are passed on, without the client's address; each message
            // arrives in its own newly allocated array.
            ReceiveMessage?.Invoke(data);
        }
        /// <summary>
        /// 断开连接关闭服务器
        /// </summary>
        private void DisConnect()
        {
            //关闭客户端连接
            StopSession();
            // Clients first, then the listener; failures in Shutdown or Close are ignored so both
            // steps are always attempted.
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
                // The key snapshot lets the dictionary change while sessions are being closed;
                // Clear afterwards drops any that remain.
                foreach (string sKey in _sessions.Keys)
                {
                    if (_sessions.TryGetValue(sKey, out var client))
                    {
                        client?.Close();
                    }
                }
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
                // Later calls do nothing, so Dispose can be called more than once.
                if (!disposedValue)
                {
                    disposedValue = true;
                    // Wakes the checker so it sees the flag, leaves its loop and disposes this
                    // event itself.
                    _autoResetEvent.Set();
                    if (disposing)
                    {
                        DisConnect();
                    }
                    ReceiveMessage = null;
                    Logger.Info(LogType, $"Destroy system at {_ipAddress}");
                }

            }
            catch (Exception ex)
            {
                Logger.Error(LogType, $"Dispose Process {_ipAddress}", ex);
            }
        }
        public virtual void Dispose()
        {
            Dispose(true);
        }
    }
}
