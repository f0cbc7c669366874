/*
 * Keeps one outgoing TCP connection to a fixed address and port, reconnects when it drops, and
 * receives framed messages into a ring of reusable buffers. DoWork runs on a long-running task: it
 * connects, starts the asynchronous receive chain, then blocks on the event until
 * CloseChannel(true) or Dispose signals it. After a connect error it retries after five seconds.
 * Receiving alternates between ReadInfoSizeCallback, which fills the 8-byte header and picks the
 * next ring slot, and ReadInfoDataCallback, which fills that slot and hands it to ReceiveMessage;
 * both share one TcpInfo and CycleBufferIndex. SendMsg writes frames in the same header layout.
 */
using System.Net;
using System.Net.Sockets;
using Lib.Framework;
using Lib.Log;

namespace Lib.NetworkEngine.Tcp;

/// <summary>
/// 共享式TCP接收端 *** 可接收大数据
/// </summary>
public sealed class TcpShareClient : IDisposable
{
    #region 变量
    private Socket _socket;
    private readonly string _logType;
    public NetworkConnectedDelegate ConnectedEvent;
    private bool disposedValue = false;
    private readonly System.Threading.AutoResetEvent _autoResetEvent = new(false);
    /// <summary>
    /// Header of each incoming frame: a 4-byte constant checked by DecodeCommandSize, then a 4-byte
    /// Int32 payload length.
    /// </summary>
    private byte[] InfoSizeBuffer { get; set; } = new byte[8];
    /// <summary>
    /// Ring of slots that are handed to ReceiveMessage as they are; a slot is refilled after
    /// CycleBufferSize further frames, so a handler that keeps one longer will see its contents
    /// overwritten.
    /// </summary>
    private BufferData[] InfoDataBuffers { get; set; }
    /// <summary>
    /// Incremented before each frame and wrapped to 0 at CycleBufferSize; with 50 slots the first
    /// frame uses slot 1, and slot 49 is followed by slot 0.
    /// </summary>
    private int CycleBufferIndex { get; set; }
    private int CycleBufferSize { get; set; }
    public int Port { get; set; }
    public IPAddress IpAddress { get; set; }
    public bool IsConnected { get; set; }
    public string LocalIp { get; set; }
    public int LocalPort { get; set; }
    #endregion

    #region 初始
    public TcpShareClient(IPAddress ipAddress, int port, string logType, int cycelSize = 50)
    {
        CycleBufferSize = cycelSize;
        _logType = logType;
        IpAddress = ipAddress; Port = port;

        InfoDataBuffers = new BufferData[cycelSize];
        for (var i = 0; i < CycleBufferSize; i++)
        {
            // Each slot starts with 1024 bytes and is grown only when a larger frame arrives.
            InfoDataBuffers[i] = new BufferData() { RemoteIp = ipAddress.ToString(), Index = i, Buffer = new byte[1024] };
        }

        // Connecting happens on the background task, so the constructor returns before any
        // connection exists; ConnectedEvent reports the outcome.
        Task.Factory.StartNew(DoWork, TaskCreationOptions.LongRunning);
    }
    #endregion
    #region 主任务
    public TcpReceiveMessage ReceiveMessage { get; set; }

    private void DoWork()
    {
        Logger.Info(_logType, $"Starting Process（DoWork） {IpAddress}  {Port}");
        while (!disposedValue)
        {
            bool isError = false;
            try
            {
                // Connects only when there is no socket or it reports not connected; after a
                // successful connect the loop sits in the untimed WaitOne below.
                if (_socket == null || (!_socket.Connected))
                {
                    Logger.Info(_logType, "----------------------------------------------------");
                    Logger.Info(_logType, $"Socket is {(_socket == null ? "null" : $"not null, Connected: {_socket?.Connected}")}");
                    Logger.Info(_logType, $"Try to connect service({IpAddress} {Port}).");
                    // isSet is false here because DoWork is the thread the event would wake.
                    if (_socket != null) CloseChannel(false);

                    _socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
                    _socket.Connect(IpAddress, Port);
                    IsConnected = _socket.Connected;
                    IPEndPoint ipEndPoint = (IPEndPoint)_socket.LocalEndPoint!;
                    LocalIp = ipEndPoint.Address.ToString();
                    LocalPort = ipEndPoint.Port;
                    Logger.Info(_logType, $"TCP connected on {IpAddress} {Port}, and using {LocalIp}-{LocalPort} to send message.");

                    if (IsConnected)
                    {
                        // A fresh TcpInfo for each connection, so the read offsets start at zero.
                        var state = new TcpInfo();
                        _socket?.BeginReceive(InfoSizeBuffer, 0, InfoSizeBuffer.Length, SocketFlags.None,
                            ReadInfoSizeCallback, state);
                    }
                    Logger.Info(_logType, "----------------------------------------------------");
                    ConnectedEvent?.Invoke(IpAddress.ToString(), IsConnected);
                }
            }
            catch (SocketException exception)
            {
                isError = true;
                Logger.Error(_logType, $"DoWork, SocketException, {IpAddress} {Port}, error code: {exception.ErrorCode}", exception);
            }
            catch (Exception exception)
            {
                isError = true;
                Logger.Error(_logType, $"Connect error.", exception);
            }

            // After an error the loop retries in 5000 ms; otherwise it waits until
            // CloseChannel(true) or Dispose sets the event.
            if (isError)
            {
                CloseChannel(false);
                _autoResetEvent.WaitOne(5000);
            }
            else
            {
                _autoResetEvent.WaitOne();
            }
        }
        // Reached only after Dispose; closes the socket and drops every ring buffer.
        CloseChannel(false);
        ConnectedEvent = null;

        for (var i = 0; i < InfoDataBuffers.Length; i++)
        {
            InfoDataBuffers[i].RealLength = 0;
            InfoDataBuffers[i].Buffer = null;
            InfoDataBuffers[i] = null;
        }
        InfoDataBuffers.ClearArry();
        InfoDataBuffers = null;
        Logger.Info(_logType, $"Stopping Process（DoWork）. {IpAddress} {Port}");
    }
    #endregion
    #region read

    /// <summary>
    /// Fills InfoSizeBuffer across as many receives as needed; if a receive returns 5 bytes, the
    /// next one asks for the remaining 3 at offset 5.
    /// </summary>
    private void ReadInfoSizeCallback(IAsyncResult asyncResult)
    {
        try
        {
            if (disposedValue)
                return;
            if (_socket == null)
            {
                throw new Exception($"Tcp has some problem. Network stream is null.");
            }
            if (asyncResult.AsyncState is not TcpInfo tcpInfo)
            {
                throw new Exception($"tcpInfo is null.");
            }
            int dataRead = _socket.EndReceive(asyncResult);
            if (!asyncResult.IsCompleted)
            {
                throw new Exception($"async didn't finish. asyncResult.IsCompleted: {asyncResult.IsCompleted}");
            }
            // Zero bytes means the peer closed; throwing routes to CloseChannel(true), which wakes
            // DoWork to reconnect.
            if (0 == dataRead)
            {
                throw new Exception($"Read the data size is 0. Tcp has some problem.");
            }
            if (dataRead + tcpInfo.ReadOffset == InfoSizeBuffer.Length)
            {
                tcpInfo.ReadOffset = 0;
                tcpInfo.Length = DecodeCommandSize(InfoSizeBuffer);
                // A frame with length 0 has no payload, so the header is cleared and the next
                // header is read at once.
                if (tcpInfo.Length == 0)
                {
                    Logger.Info(_logType, $"ReadInfoSizeCallback Index {tcpInfo.Index}");
                    InfoSizeBuffer.ClearArry();
                    _socket.BeginReceive(InfoSizeBuffer, 0, InfoSizeBuffer.Length, SocketFlags.None,
                            ReadInfoSizeCallback, tcpInfo);
                }
                else
                {
                    CycleBufferIndex++;
                    if (CycleBufferIndex >= CycleBufferSize)
                        CycleBufferIndex = 0;
                    var data = InfoDataBuffers[CycleBufferIndex];
                    data.ShouldLength = tcpInfo.Length;
                    tcpInfo.Index = CycleBufferIndex;
                    // Slots only grow, so a slot keeps its largest size; ShouldLength and
                    // RealLength mark how much of the buffer is valid.
                    if (data.Buffer.Length < tcpInfo.Length)
                    {
                        data.Buffer = new byte[tcpInfo.Length];
                    }
                    // Asks for exactly the payload length; short reads are continued in
                    // ReadInfoDataCallback.
                    _socket.BeginReceive(data.Buffer, 0, tcpInfo.Length, SocketFlags.None,
                        ReadInfoDataCallback, tcpInfo);
                }
            }
            else
            {
                tcpInfo.ReadOffset += dataRead;
                _socket.BeginReceive(InfoSizeBuffer, tcpInfo.ReadOffset, InfoSizeBuffer.Length - tcpInfo.ReadOffset, SocketFlags.None,
                    ReadInfoSizeCallback, tcpInfo);
            }
        }
        catch (SocketException ex)
        {
            Logger.Error(_logType, $"ReadInfoSizeCallback, SocketException, {IpAddress} {Port}, error code: {ex.ErrorCode}", ex);
            CloseChannel(true);
        }
        catch (Exception exception)
        {
            Logger.Error(_logType, $"ReadInfoSizeCallback error {IpAddress} on {Port}.", exception);
            CloseChannel(true);
        }
    }
    /// <summary>
    /// Finds the slot through CycleBufferIndex, which equals tcpInfo.Index while a single receive
    /// chain runs; the mismatch check below only logs.
    /// </summary>
    private void ReadInfoDataCallback(IAsyncResult asyncResult)
    {
        try
        {
            if (disposedValue)
                return;
            if (_socket == null)
            {
                throw new Exception($"Tcp has some problem. Network stream is null.");
            }
            if (asyncResult.AsyncState is not TcpInfo tcpInfo)
            {
                throw new Exception($"tcpInfo is null.");
            }
            int dataRead = _socket.EndReceive(asyncResult);

            if (!asyncResult.IsCompleted)
            {
                throw new Exception($"async didn't finish. asyncResult.IsCompleted: {asyncResult.IsCompleted}");
            }
            if (0 == dataRead)
            {
                throw new Exception($"Read the data size is 0. Tcp has some problem.");
            }
            var data = InfoDataBuffers[CycleBufferIndex];
            if (dataRead + tcpInfo.ReadOffset == tcpInfo.Length)
            {
                data.RealLength = tcpInfo.Length;
                if (tcpInfo.Index != data.Index || tcpInfo.Index != CycleBufferIndex || data.Index != CycleBufferIndex)
                {
                    Logger.Info(_logType, $"Decode Index {tcpInfo.Index}-{data.Index}-{CycleBufferIndex}");
                }
                DecodeContent(data);

                // Both counters are reset so the next header is read from offset 0.
                tcpInfo.Length = 0;
                tcpInfo.ReadOffset = 0;
                _socket.BeginReceive(InfoSizeBuffer, 0, InfoSizeBuffer.Length, SocketFlags.None,
                        ReadInfoSizeCallback, tcpInfo);
            }
            else
            {
                tcpInfo.ReadOffset += dataRead;
                // Continues the payload where the last receive stopped; e.g. a 3000-byte frame
                // read as 1000 bytes then 2000 bytes asks for 2000 at offset 1000.
                _socket.BeginReceive(data.Buffer, tcpInfo.ReadOffset, tcpInfo.Length - tcpInfo.ReadOffset, SocketFlags.None,
                        ReadInfoDataCallback, tcpInfo);
            }
        }
        catch (SocketException ex)
        {
            Logger.Error(_logType, $"ReadInfoDataCallback, SocketException, {IpAddress} {Port}, error code: {ex.ErrorCode}", ex);
            CloseChannel(true);
        }
        catch (Exception exception)
        {
            Logger.Error(_logType, $"ReadInfoDataCallback error {IpAddress} on {Port}.", exception);
            CloseChannel(true);
        }
    }
    /// <summary>
    /// Any other value in the first four bytes throws, which the calling callback turns into
    /// CloseChannel(true) and a reconnect; the length is read in the machine's byte order.
    /// </summary>
    private int DecodeCommandSize(byte[] headerInfo)
    {
        uint nowCode = BitConverter.ToUInt32(headerInfo, 0);
        if (nowCode == 0x49344449)//判断是否是对的协议头
        {
            return BitConverter.ToInt32(headerInfo, 4);
        }

        throw new Exception($"Bad Header Received on.");
    }
    private void DecodeContent(BufferData data)
    {
        data.LocalIp = LocalIp;
        ReceiveMessage?.Invoke(data);
    }
    #endregion

    /// <summary>
    /// Prefixes the same header constant and message.Length, in the machine's byte order, to the
    /// payload; a 10-byte message becomes 18 bytes. Returns false when no socket exists, because a
    /// null count does not compare greater than 0.
    /// </summary>
    public bool SendMsg(byte[] message)
    {
        try
        {
            //封上包头
            List<byte> sendList = new List<byte>();
            sendList.AddRange(BitConverter.GetBytes((uint)0x49344449));
            sendList.AddRange(BitConverter.GetBytes(message.Length));
            sendList.AddRange(message);

            var sendArray = sendList.ToArray();
            return _socket?.Send(sendArray, 0, sendArray.Length, SocketFlags.None) > 0;
        }
        catch (SocketException exception)
        {
            Logger.Error(_logType, $"SendMsg, SocketException, {IpAddress} {Port}, error code: {exception.ErrorCode}", exception);
            // Socket errors close the connection and signal DoWork to reconnect; other errors are
            // only logged.
            CloseChannel(true);
        }
        catch (Exception exception)
        {
            Logger.Error(_logType, $"TCP SendMsg error. {IpAddress} {Port}", exception);
        }
        return false;
    }
    #region 析构
    /// <summary>
    /// isSet true wakes DoWork to reconnect; ConnectedEvent is told the connection is down in
    /// either case.
    /// </summary>
    internal void CloseChannel(bool isSet)
    {
        try { _socket?.Shutdown(SocketShutdown.Both); } catch { }
        try { _socket?.Close(); } catch { }

        IsConnected = false;
        _socket = null;
        ConnectedEvent?.Invoke(IpAddress.ToString(), IsConnected);
        if (isSet)
            _autoResetEvent.Set();
        Logger.Info(_logType, $"Close tcp connection. Target: {IpAddress} {Port}");
    }
    /// <summary>
    /// disposedValue is set before the event so DoWork leaves its loop and releases the buffers,
    /// and pending callbacks return early.
    /// </summary>
    private void Dispose(bool disposing)
    {
        try
        {
            if (!disposedValue)
            {
                disposedValue = true;
                _autoResetEvent.Set();
                ReceiveMessage = null;
                try { _socket?.Shutdown(SocketShutdown.Both); } catch { }
                try { _socket?.Close(); } catch { }

                _socket = null;
                Logger.Info(_logType, $"Destroy system at " + IpAddress);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(_logType, "Dispose Process" + IpAddress, ex);
        }
    }

    public void Dispose()
    {
        // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”中。
        Dispose(disposing: true);
    }
    #endregion
}
