namespace Lib.NetworkEngine.Tcp
{
    public sealed class TcpInfo
    {
        public int ReadOffset { get; set; }

        public int Lenght { get; set; }

        public int Index { get; set; }
    }
}
