/*
 * Callback signatures the TCP classes use for received bytes, received buffers, integer session
 * changes, and connection notices made of an address and a flag.
 */
namespace Lib.NetworkEngine.Tcp
{ 
    public delegate void TcpReceiveExportMessage(byte[] data);

    public delegate void TcpReceiveMessage(BufferData data);
     
    public delegate void TcpSessionChange(int data);

    public delegate void NetworkConnectedDelegate(string ip, bool notification);
     
}
