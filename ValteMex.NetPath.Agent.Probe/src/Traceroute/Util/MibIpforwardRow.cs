/*
 * Mirrors the Win32 MIB_IPFORWARDROW so that GetBestRoute can fill it through platform invoke.
 * Sequential layout maps the fields in declared order onto the native row, each 32 bits wide, so
 * their order and types must not change.
 */
using System.Runtime.InteropServices;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// The Win32 MIB_IPFORWARDROW layout filled by GetBestRoute; addresses are in network byte
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MibIpforwardRow
    {
        public uint DwForwardDest;
        public uint DwForwardMask;
        public uint DwForwardPolicy;
        public uint DwForwardNextHop;
        public uint DwForwardIfIndex;
        public uint DwForwardType;
        public uint DwForwardProto;
        public uint DwForwardAge;
        public uint DwForwardNextHopAs;
        public uint DwForwardMetric1;
        public uint DwForwardMetric2;
        public uint DwForwardMetric3;
        public uint DwForwardMetric4;
        public uint DwForwardMetric5;
    }
}
