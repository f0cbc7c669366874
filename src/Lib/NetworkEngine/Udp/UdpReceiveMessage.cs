/*
 * Declares the callback signature for incoming data tagged with the sender's address.
 */
namespace Lib.NetworkEngine.Udp
{ 
    public delegate void InfoEventClientDelegate(byte[] data, string remoteIp);
}
