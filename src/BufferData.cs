namespace Lib.NetworkEngine.Tcp
{
    public sealed class BufferData
    {
        public byte[] Buffer { get; set; }

        /// <summary>
        /// Only the first RealLength bytes of Buffer are payload, which is why readers slice by it.
        /// </summary>
        public int RealLength { get; set; }

        public int ShouldLength { get; set; }

        public int Index { get; set; }

        public string RemoteIp { get; set; }

        public string LocalIp { get; set; }
    }
}
