/*
 * A TCP server built on TcpServer that accepts the same marker-plus-length framing as the client
 * and separates delivery from reception. DecodeCommandSize checks each session's header and
 * allocates an exact-size body array. DecodeCommand wraps the filled array in a new BufferData and
 * queues it. MonitorMsg, on its own long-running task started by the constructor, drains the queue
 * into ReceiveMessage. SendMsg frames a payload and sends it either to one session chosen by
 * remote address or to all sessions.
 */
using Lib.Log;
using Lib.NetworkEngine.TCP;
using System; 
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.NetworkEngine.Tcp
{
    public class TcpShareService : TcpServer
    {
        /// <summary>
        /// Shared between the receive side, which enqueues, and MonitorMsg, which dequeues; it is
        /// set to null once MonitorMsg stops.
        /// </summary>
        protected ConcurrentQueue<BufferData> _msgQueue = new ConcurrentQueue<BufferData>();
        protected readonly AutoResetEvent _msgARE = new AutoResetEvent(false);
        public TcpShareService(IPAddress ip, int port, string logName) : base(ip, port, logName, 8, 2000)
        {
            Task.Factory.StartNew(MonitorMsg, TaskCreationOptions.LongRunning);
        }
 

        /// <summary>
        /// Reads the marker from the first four header bytes and the length from the next four. On
        /// a match, the session gets a new array of exactly that length, so every message owns its
        /// own array; a negative length makes that allocation throw. A marker mismatch throws with
        /// the peer's address.
        /// </summary>
        protected override int DecodeCommandSize(Session session)
        {
            var sessionFlag = BitConverter.ToUInt32(session.InfoHeadBuffer, 0);
            if (sessionFlag == 0x49344449u)
            {
                var infoLength = BitConverter.ToInt32(session.InfoHeadBuffer, sizeof(uint));
                session.InfoDataBuffer = new byte[infoLength];
                return infoLength;
            }
            throw new Exception("Bad Header Received on " + session.RemoteIp);
        }

        /// <summary>
        /// No copy is made: the BufferData keeps the session's array, and DecodeCommandSize
        /// replaces that array for the next message. RealLength and ShouldLength both equal the
        /// array length.
        /// </summary>
        protected override void DecodeCommand(Session session)
        {
            var data = new BufferData();
            data.Buffer = session.InfoDataBuffer;
            data.RealLength = session.InfoDataBuffer.Length;
            data.RemoteIp = session.RemoteIp;
            data.LocalIp = session.LocalIP;
            data.ShouldLength = data.RealLength;
            _msgQueue.Enqueue(data);
        }

        /// <summary>
        /// Delivers queued messages in enqueue order on one task, so this loop never runs two
        /// handlers at once. When the queue is empty it waits at most 1 ms before polling again. A
        /// handler exception is logged and the loop continues. Messages still queued at shutdown
        /// are discarded.
        /// </summary>
        private void MonitorMsg()
        { 
            Logger.Info(LogType, $"Start MonitorMsg {_ipAddress} {_port}");
            while (!disposedValue)
            {
                try
                {
                    if (_msgQueue.TryDequeue(out BufferData data))
                    {
                        ReceiveMessage?.Invoke(data);
                    }
                    else
                    {
                        _msgARE.WaitOne(1);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(LogType, $"Decode error", ex);
                }
            }
            _msgQueue.Clear();
            _msgQueue = null;
            Logger.Info(LogType, $"Stopping MonitorMsg {_ipAddress} {_port}");
        }

       

        #region Server 
        /// <summary>
        /// A null or empty remoteIp broadcasts to every session; otherwise the session is looked up
        /// by that address string. cmd appears only in log text. The result is false for an unknown
        /// address, a failed unicast send, or any exception. A broadcast send that merely returns
        /// false is logged but leaves the result true.
        /// </summary>
        public bool SendMsg(byte[] message, string cmd, string remoteIp)
        {
            bool success = true;
            try
            {
                if (string.IsNullOrEmpty(remoteIp))
                {
                    foreach (var item in _sessions.Keys)
                    {
                        try
                        {
                            // Skips a key whose session is no longer found at lookup. An exception
                            // for one client does not stop the rest of the broadcast.
                            if (_sessions.TryGetValue(item, out var session))
                            {
                                if (!SendToClient(message, session))
                                {
                                    Logger.Error(LogType, $"broadcast to client message({cmd}) error, {session.RemoteIp} {session.RemotePort}");
                                }
                            }
                        }
                        catch (SocketException ex)
                        {
                            Logger.Error(LogType, $"broadcast message error, SocketException, error code: {ex.ErrorCode}", ex);
                            success = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(LogType, "broadcast message error", ex);
                            success = false;
                        }
                    }
                }
                else if (_sessions.TryGetValue(remoteIp, out var session))
                {
                    if (!SendToClient(message, session))
                    {
                        Logger.Error(LogType, $"Send to client message({cmd}) error, {session.RemoteIp} {session.RemotePort}");
                        success = false;
                    }
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogType, "TCP SendMsg error", ex);
                success = false;
            }
            return success;
        }


        /// <summary>
        /// send meg to client
        /// </summary>
        /// <param name="message"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        private static bool SendToClient(byte[] message, Session session)
        {
            // Uses the same framing as the client: marker, four-byte length, payload. A session
            // whose socket is already null throws here, and the caller's catch reports it.
            List<byte> sendMsg = [];
            sendMsg.AddRange(BitConverter.GetBytes(0x49344449));
            sendMsg.AddRange(BitConverter.GetBytes(message.Length));
            sendMsg.AddRange(message);
            var sendArray = sendMsg.ToArray();
            return session.SockeClient.Send(sendArray, 0, sendArray.Length, SocketFlags.None) > 0;
        }

        #endregion


        /// <summary>
        /// The base shutdown runs first, then the event is set to end MonitorMsg's current wait.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _msgARE.Set();
        }

    }
}
