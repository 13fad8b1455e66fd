namespace NUtility
{
    /// <summary>
    /// How one capture source receives a channel: its type ("IPTV", "DVB-T", ...) and locator
    /// (for IPTV a stream URL or a file path).
    /// </summary>
    public class ChannelMapping
    {
        public int OID { get; set; }
        public int ChannelOID { get; set; }
        public int CaptureSourceOID { get; set; }
        public string Type { get; set; }
        public string Locator { get; set; }

        public string ReadableType()
        {
            return Type;
        }
    }
}
