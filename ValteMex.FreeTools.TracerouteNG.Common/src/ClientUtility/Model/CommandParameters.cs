using ValteMex.NetPath.Client.Utility.Enum;

namespace ValteMex.NetPath.Client.Utility.Model
{
    /// <summary>
    /// The trace settings a client needs; WaitTime is in milliseconds.
    /// </summary>
    public class CommandParameters
    {
        public ushort Port { get; set; }
        public int WaitTime { get; set; }
        public IpVersion IpVersion { get; set; }
    }
}
