/*
 * Converts between IPAddress and the native socket address that the IPv6 route and neighbour calls
 * take.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// The Win32 SOCKADDR_INET as the IPv6 calls take it (the SOCKADDR_IN6 layout).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SockaddrInet
    {
        public ushort Family;
        public ushort Port;
        public uint FlowInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Address;
        public uint ScopeId;

        public SockaddrInet(IPAddress address)
        {
            // The family is always set to IPv6, whatever family the given address has.
            Family = (ushort)AddressFamily.InterNetworkV6;
            Port = 0;
            FlowInfo = 0;
            Address = address.GetAddressBytes();
            ScopeId = (uint)address.ScopeId;
        }

        /// <summary>
        /// A default struct has a null Address, which is read as 16 zero bytes, the IPv6
        /// unspecified address, rather than throwing.
        /// </summary>
        public IPAddress ToIpAddress() => new IPAddress(Address ?? new byte[16], ScopeId);
    }
}
