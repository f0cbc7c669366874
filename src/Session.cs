/*
 * Holds the state of one accepted TCP client: its socket, both endpoints, a header buffer, a body
 * buffer and a read offset, plus a fresh Guid for each instance. Close tears the socket down in
 * stages and then drops the reference, so a later Close has nothing to release.
 */
using System;
using System.Net.Sockets;
using Lib.Log;
namespace Lib.NetworkEngine.TCP
{
    public sealed class Session
    {
        /// <summary>
        /// DecodeCommandSize in the share services reads eight bytes from this array, so it must
        /// hold at least eight by the time that runs.
        /// </summary>
        public byte[] InfoHeadBuffer { get; set; } = new byte[4];
        public Session()
        {
             Guid = Guid.NewGuid(); 
        } 
        public Guid Guid { get; set; }

        public byte[] InfoDataBuffer { get; set; } 

        public Socket SockeClient { get; set; }

        public string RemoteIp { get; set; }

        public string LocalIP { get; set; }

        public int RemotePort { get; set; }

        public int LocalPort { get; set; }

        public int ReadOffset { get; set; } = 0;



        /// <summary>
        /// Each teardown step has its own try. If one call fails, such as Shutdown on a socket that
        /// is no longer connected, the failure is logged to Session.log with the session's identity
        /// and the remaining steps still run.
        /// </summary>
        public void Close()
        {
            try
            {
                SockeClient?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex)
            {
                Logger.Error("Session.log", $"Session Shutdown. session id: {Guid}, IP: {RemoteIp}, port: {RemotePort}, headSize {InfoHeadBuffer?.Length}", ex);
            }
            try
            {
                SockeClient?.Disconnect(false);
            }
            catch (Exception ex)
            {
                Logger.Error("Session.log", $"Session Disconnect. session id: {Guid}, IP: {RemoteIp}, port: {RemotePort}, headSize {InfoHeadBuffer?.Length}", ex);
            }
            try
            {
                SockeClient?.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Session.log", $"Session close. session id: {Guid}, IP: {RemoteIp}, port: {RemotePort}, headSize {InfoHeadBuffer?.Length}", ex);
            }
            try
            {
                SockeClient?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error("Session.log", $"Session Dispose. session id: {Guid}, IP: {RemoteIp}, port: {RemotePort}, headSize {InfoHeadBuffer?.Length}", ex);
            }
            // Clearing the reference turns every later call here into a no-op through the
            // null-conditional calls.
            SockeClient = null;
        }
    }
}
