namespace Lib.NetworkEngine.Tcp
{
    public sealed class TcpInfo
    {
        public int ReadOffset { get; set; }

        public int Length { get; set; }

        public int Index { get; set; }
    }
}
