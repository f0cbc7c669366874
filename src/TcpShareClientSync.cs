/*
 * Keeps one outgoing TCP connection to a fixed address alive on a long-running background task,
 * reconnecting after failures, and reads length-prefixed messages from it synchronously. DoWork
 * owns the connect loop and calls RecvSync, which alternates ReadDataSize for the eight-byte
 * header and ReadData for the body. Each completed body lands in the next slot of a fixed ring of
 * reusable BufferData objects and is handed to ReceiveMessage on that same task. A read failure
 * calls CloseChannel, which nulls the socket so the read loops end and DoWork reconnects. SendMsg
 * frames outgoing data with the same header, and Dispose stops everything.
 */
using Lib.Framework;
using Lib.Log;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.NetworkEngine.Tcp
{
    public sealed class TcpShareClientSync : IDisposable
    { 
        /// <summary>
        /// Lets the five-second retry pause in DoWork end early; Dispose sets it so shutdown need
        /// not wait out the pause.
        /// </summary>
        private readonly AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        private Socket _socket;
        private readonly string _logType;
        /// <summary>
        /// Holds one header: four marker bytes followed by a four-byte body length, filled across
        /// as many Receive calls as needed.
        /// </summary>
        private byte[] InfoSizeBuffer { get; set; } = new byte[8];
          
        /// <summary>
        /// Invoked with the server address and IsConnected after each completed Connect, and with
        /// false from every CloseChannel.
        /// </summary>
        public NetworkConnectedDelegate ConnectedEvent;

        /// <summary>
        /// cycelSize sets how many receive slots exist; each slot starts with a 1024-byte array
        /// tagged with its index and the server address. The receive task starts here, so
        /// connection attempts begin as soon as the object is built.
        /// </summary>
        public TcpShareClientSync(IPAddress ipAddress, int port, string logType, int cycelSize = 50)
        {
            CycleBufferSize = cycelSize;
            _logType = logType;
            IpAddress = ipAddress;
            Port = port;

            InfoDataBuffers = new BufferData[cycelSize] ;
            for (int i = 0; i < CycleBufferSize; i++) {
                InfoDataBuffers[i] = new BufferData() { RemoteIp = ipAddress.ToString(), Index = i, Buffer = new byte[1024] };
            }

            Task.Factory.StartNew(DoWork, TaskCreationOptions.LongRunning);

        }

        /// <summary>
        /// Ring of reusable receive slots. A slot is overwritten after cycelSize further messages,
        /// so a ReceiveMessage handler that keeps a BufferData longer than that sees its contents
        /// replaced.
        /// </summary>
        private BufferData[] InfoDataBuffers { get; set; }
        /// <summary>
        /// Advanced before each use, so the first message goes into slot 1 and slot 0 is reached
        /// only after wrapping.
        /// </summary>
        private int CycleBufferIndex { get; set; } = 0;
        private int CycleBufferSize { get; set; } 

        #region Base Parameter
      
        public int Port { get; set; }

        public IPAddress IpAddress { get; set; }

        public bool IsConnected { get; set; }

        public string LocalIp { get; set; }

        public int LocalPort { get; set; }

        public TcpReceiveMessage ReceiveMessage { get; set; }

        #endregion

        /// <summary>
        /// Runs until Dispose sets disposedValue. While the socket is missing or disconnected, it
        /// builds a new socket and connects. Once connected, RecvSync blocks here until the
        /// connection drops, and the loop then reconnects at once. Only exceptions thrown directly
        /// in this method, such as a failed Connect, lead to the five-second wait.
        /// </summary>
        private void DoWork()
        {
            Logger.Info(_logType, $"Starting Process（DoWork） {IpAddress}  {Port}");
            while (!disposedValue)
            {
                bool isError = false;
                try
                {
                    if (_socket == null || !_socket.Connected)
                    {
                   
                        Logger.Info(_logType, _socket == null ? "Socket is null" : $"Socket is not null, Connected: {_socket?.Connected}");

                        Logger.Info(_logType, $"Try to connect service({IpAddress} {Port}).");
                        // Releasing the stale socket first also reports false through
                        // ConnectedEvent before the new attempt.
                        if (_socket != null) {
                            CloseChannel();
                        }

                        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
                        _socket.Connect(IpAddress, Port);
                        IsConnected = _socket.Connected;
                        var endPoint = _socket.LocalEndPoint as IPEndPoint;
                        if (endPoint != null)
                        {
                            LocalIp = endPoint.Address.ToString();
                            LocalPort = endPoint.Port;
                        }
                        Logger.Info(_logType, $"TCP connected on {IpAddress} {Port}, and using {LocalIp}-{LocalPort} to send message.");
                        ConnectedEvent?.Invoke(IpAddress.ToString(), IsConnected);
                        if (IsConnected)
                        {
                            RecvSync();
                        } 
                    } 
                }
                catch (SocketException ex)
                {
                    isError = true;
                    Logger.Error(_logType, $"Unable to connect {IpAddress} {Port}, error code: {ex.ErrorCode}");
                }
                catch (Exception ex)
                {
                    isError = true;
                    Logger.Error(_logType, "Connect error.", ex);
                }

                if (isError)
                {
                    CloseChannel();
                    // Waits up to 5000 ms, or less if Dispose sets the event.
                    _autoResetEvent.WaitOne(5000);
                }
            }
            // After shutdown, each slot's array is released. A BufferData still held by a handler
            // then has a null Buffer and RealLength 0.
            CloseChannel();
            ConnectedEvent = null;
            //清理字节数组
            for (int i = 0; i < InfoDataBuffers.Length; i++)
            {
                InfoDataBuffers[i].RealLength = 0;
                InfoDataBuffers[i].Buffer = null;
                InfoDataBuffers[i] = null;
            }
            InfoDataBuffers.ClearArry();
            InfoDataBuffers = null;
            Logger.Info(_logType, $"Stopping Process（DoWork）. {IpAddress} {Port}");
        }

        /// <summary>
        /// Reads messages one after another until disposal, or until a read path closes the socket.
        /// The single TcpInfo carries the header length and the read offset between ReadDataSize
        /// and ReadData. Example with cycelSize 50: the slot index runs 1, 2, ..., 49, 0, 1.
        /// </summary>
        private void RecvSync()
        {
            try
            {
                var tcpInfo = new TcpInfo();

                Logger.Info(_logType, "[RecvSync]start recv");
                while (!disposedValue && _socket != null && _socket.Connected)
                {
                    try
                    {
                        ReadDataSize(tcpInfo);
                        // A header with a length of zero or below is only logged and uses no slot.
                        if (tcpInfo.Length > 0)
                        {
                            ++CycleBufferIndex;
                            if (CycleBufferIndex >= CycleBufferSize)
                            {
                                CycleBufferIndex = 0;
                            }
                            var data = InfoDataBuffers[CycleBufferIndex];
                            data.ShouldLength = tcpInfo.Length;
                            tcpInfo.Index = CycleBufferIndex;

                            // Slots only grow. A 3000-byte message replaces the 1024-byte array
                            // with a 3000-byte one, which the slot then keeps. Buffer can
                            // therefore be longer than the message, and RealLength gives the valid
                            // byte count.
                            if (data.Buffer.Length < tcpInfo.Length)
                            {
                                data.Buffer = new byte[tcpInfo.Length];
                            }
                            ReadData(tcpInfo, data);
                        }
                        else
                        {
                            Logger.Info(_logType,$"[RecvSync]data size is {tcpInfo.Length}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(_logType, "RecvSync error. while", ex);
                    }
                }
                Logger.Info(_logType, "[RecvSync]end recv");
            }
            catch (Exception ex)
            {
                Logger.Error(_logType, "RecvSync error. hand session error!!!", ex);
            }
        }
        
        /// <summary>
        /// 读取数据长度
        /// </summary>
        /// <param name="tcpInfo"></param>
        private void ReadDataSize(TcpInfo tcpInfo)
        {
            InfoSizeBuffer.ClearArry();
            // Receives into the header buffer from tcpInfo.ReadOffset until all eight bytes are
            // in, since one Receive may return fewer. Example: reads of 3 and then 5 bytes move
            // the offset to 3, then reach 8, reset it to 0 and decode the length. Any exception
            // closes the channel, which nulls _socket and ends this loop.
            while (!disposedValue && _socket != null && _socket.Connected)
            {
                try
                {
                    var num = _socket.Receive(InfoSizeBuffer, tcpInfo.ReadOffset, InfoSizeBuffer.Length - tcpInfo.ReadOffset, SocketFlags.None);
                    // Zero bytes means the server closed its side of the connection.
                    if (num == 0)
                    {
                        Logger.Info(_logType, "[RecvAsync]Read the size is 0. Client has stop send data.");
                        CloseChannel();
                        break;
                    }
                    if (num + tcpInfo.ReadOffset == InfoSizeBuffer.Length) //消息接收够了一个整包长度
                    {
                        tcpInfo.ReadOffset = 0;
                        tcpInfo.Length = DecodeHeader(InfoSizeBuffer);
                        break;
                    }
                    tcpInfo.ReadOffset += num;
                }
                catch (SocketException ex)
                {
                    Logger.Error(_logType, $"ReadDataSize, SocketException, {IpAddress} {Port}, error code: {ex.ErrorCode}", ex);
                    CloseChannel();
                }
                catch (Exception ex)
                {
                    Logger.Error(_logType, $"ReadDataSize error {IpAddress} on {Port}, CycleBufferIndex {CycleBufferIndex}.", ex);
                    CloseChannel();
                }
            }
        }

        /// <summary>
        /// Fills data.Buffer from offset 0 up to tcpInfo.Length across as many Receive calls as
        /// needed, then sets RealLength and hands the slot on. Length and ReadOffset are both reset
        /// to 0 so the next header read starts from the beginning.
        /// </summary>
        private void ReadData(TcpInfo tcpInfo, BufferData data)
        {
            while (!disposedValue && _socket != null && _socket.Connected)
            {
                try
                {
                    var num = _socket.Receive(data.Buffer, tcpInfo.ReadOffset, tcpInfo.Length - tcpInfo.ReadOffset, SocketFlags.None);
                    if (num == 0)
                    {
                        Logger.Info(_logType, "[RecvAsync]Read the size is 0. Client has stop send data.");
                        CloseChannel();
                        break;
                    }
                    if (num + tcpInfo.ReadOffset == tcpInfo.Length)//消息接收够了一个整包长度
                    {
                        data.RealLength = tcpInfo.Length;
                        // Only logs when the slot, the TcpInfo and the current ring index
                        // disagree; the message is still delivered.
                        if (tcpInfo.Index != data.Index || tcpInfo.Index != CycleBufferIndex || data.Index != CycleBufferIndex) {
                            Logger.Info(_logType, $"Decode Index {tcpInfo.Index}-{data.Index}-{CycleBufferIndex}");
                        }
                        DecodeContent(data);
                        tcpInfo.Length = 0;
                        tcpInfo.ReadOffset = 0;
                        break;
                    }
                    tcpInfo.ReadOffset += num;
                }
                catch (SocketException ex)
                {
                    Logger.Error(_logType, $"ReadData, SocketException,{IpAddress} {Port}, error code: {ex.ErrorCode}", ex);
                    CloseChannel();
                }
                catch (Exception ex)
                {
                    Logger.Error(_logType, $"ReadData error {IpAddress} on {Port}, CycleBufferIndex {CycleBufferIndex}.", ex);
                    CloseChannel();
                }
            }
        }

        /// <summary>
        /// Requires the first four bytes to equal the same marker that SendMsg writes, then returns
        /// the next four as a signed length. BitConverter uses the machine's byte order for both,
        /// so both peers must share it. A mismatch throws; ReadDataSize catches it and closes the
        /// channel, and DoWork then connects again.
        /// </summary>
        private int DecodeHeader(byte[] headerInfo)
        {
            var sessionFlag = BitConverter.ToUInt32(headerInfo, 0);
            if (sessionFlag == 0x49344449u)
            {
                return BitConverter.ToInt32(headerInfo, sizeof(uint));
            }
            throw new Exception("Bad Header Received on.");
        }

        /// <summary>
        /// Runs on the receive task, so a slow handler delays reading the next message.
        /// </summary>
        private void DecodeContent(BufferData data)
        {
            data.LocalIp = LocalIp;
            ReceiveMessage?.Invoke(data);
        }

        #region SendMsg
        /// <summary>
        /// Send TCP MSG
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
            public bool SendMsg(byte[] message)
            {
            try
            {
                // The frame is four marker bytes, a four-byte length and then the payload, so a
                // 10-byte message goes out as 18 bytes.
                List<byte> sendMsg = [];
                sendMsg.AddRange(BitConverter.GetBytes(0x49344449));
                sendMsg.AddRange(BitConverter.GetBytes(message.Length));
                sendMsg.AddRange(message);
                var sendArray = sendMsg.ToArray();
                // With no socket, the lifted comparison is false, so the method returns false
                // without sending.
                return _socket?.Send(sendArray, 0, sendArray.Length, SocketFlags.None) > 0;
            }
            catch (SocketException ex)
            {
                Logger.Error(_logType, $"SendMsg, SocketException, {IpAddress} {Port}, error code: {ex.ErrorCode}", ex);
                // Dropping the socket makes DoWork reconnect. Other exceptions, such as one from a
                // null message, are only logged.
                CloseChannel();
            }
            catch (Exception ex)
            {
                Logger.Error(_logType, $"TCP SendMsg error. {IpAddress} {Port}", ex);
            }
            return false;
        }
        #endregion

        #region Connect with server

        /// <summary>
        /// Can run repeatedly, since every step tolerates a null socket and errors from Shutdown or
        /// Close are swallowed. Nulling _socket is what ends the read loops and makes DoWork
        /// connect again. Each call also notifies ConnectedEvent with false.
        /// </summary>
        internal void CloseChannel()
        {
            try
            {
                _socket?.Shutdown(SocketShutdown.Both);
            }
            catch { }

            try
            {
                _socket?.Close();
            }
            catch { }
            IsConnected = false;
            _socket = null;
            ConnectedEvent?.Invoke(IpAddress.ToString(), IsConnected);
            Logger.Info(_logType, $"Close tcp connection. Target: {IpAddress} {Port}");
        }
        #endregion
        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the first call acts. Setting disposedValue stops every loop, setting the event ends
        /// any retry wait, and shutting the socket makes a blocked Receive return or throw so
        /// RecvSync can exit. DoWork then does the final cleanup.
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
                    Logger.Info(_logType, "Destroy system at " + IpAddress?.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error(_logType, "Dispose Process" + IpAddress?.ToString(), ex);
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
