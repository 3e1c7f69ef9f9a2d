using System.Runtime.InteropServices;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// The Win32 MIB_IPFORWARD_ROW2 layout filled by GetBestRoute2 (its destination prefix written out as
    /// address and length).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MibIpforwardRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public SockaddrInet DestinationPrefix;
        public byte DestinationPrefixLength;
        public SockaddrInet NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public uint Protocol;
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public uint Origin;
    }
}
