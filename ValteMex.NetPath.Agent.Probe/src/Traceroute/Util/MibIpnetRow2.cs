using System.Runtime.InteropServices;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// The Win32 MIB_IPNET_ROW2 layout: a neighbour's address and interface in, its link address out
    /// (ResolveIpNetEntry2).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MibIpnetRow2
    {
        public SockaddrInet Address;
        public uint InterfaceIndex;
        public ulong InterfaceLuid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PhysicalAddress;
        public uint PhysicalAddressLength;
        public uint State;
        public byte Flags;
        public uint ReachabilityTime;
    }
}
