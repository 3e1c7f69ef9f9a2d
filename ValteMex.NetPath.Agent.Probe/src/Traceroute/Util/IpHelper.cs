/*
 * Instance wrapper over Windows IP Helper functions, exposed through IIpHelper so callers can swap
 * in another implementation; Default is the shared object. Each method returns the native result
 * code unchanged, where zero means success, and writes results to the out or ref arguments. IPv4
 * calls take addresses as uint values, and the interface list comes from a shared
 * NetworkInterfaceCache.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal class IpHelper : IIpHelper
    {
        /// <summary>
        /// Static and shared by every caller.
        /// </summary>
        internal static NetworkInterfaceCache cache = new NetworkInterfaceCache();
        public static readonly IpHelper Default = new IpHelper();

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddress, ref uint macAddressLength);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        [DllImport("Iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestRoute(uint dwDestAddr, uint dwSourceAddr, out MibIpforwardRow pBestRoute);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestRoute2(IntPtr interfaceLuid, uint interfaceIndex, IntPtr sourceAddress, ref SockaddrInet destinationAddress,
            uint addressSortOptions, out MibIpforwardRow2 bestRoute, out SockaddrInet bestSourceAddress);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int ResolveIpNetEntry2(ref MibIpnetRow2 row, IntPtr sourceAddress);

        private IpHelper()
        {
            // Hide constructor for singleton
        }

        /// <summary>
        /// macAddressLength holds the buffer size on input and the number of bytes written on
        /// return.
        /// </summary>
        public int SendArp(uint destIp, uint srcIp, byte[] macAddress, ref uint macAddressLength)
        {
            return SendARP(destIp, srcIp, macAddress, ref macAddressLength);
        }

        /// <summary>
        /// IPv4 only; the index is valid only when the result is zero.
        /// </summary>
        public int GetBestInterfaceIndex(uint destAddr, out uint bestIfIndex)
        {
            return GetBestInterface(destAddr, out bestIfIndex);
        }

        /// <summary>
        /// Passing the source address lets the system choose a route that fits that source.
        /// </summary>
        public int GetBestRouteEntry(uint dwDestAddr, uint dwSourceAddr, out MibIpforwardRow pBestRoute)
        {
            return GetBestRoute(dwDestAddr, dwSourceAddr, out pBestRoute);
        }

        /// <summary>
        /// IPv6: the best route to the destination from any interface, and the source address it takes.
        /// </summary>
        public int GetBestIpV6RouteEntry(ref SockaddrInet destinationAddress, out MibIpforwardRow2 bestRoute, out SockaddrInet bestSourceAddress)
        {
            // A zero LUID, index 0, a null source and zero sort options leave every choice to the
            // system.
            return GetBestRoute2(IntPtr.Zero, 0, IntPtr.Zero, ref destinationAddress, 0, out bestRoute, out bestSourceAddress);
        }

        /// <summary>
        /// IPv6: fills the link address of the row's neighbour, soliciting it when it is not known yet.
        /// </summary>
        public int ResolveIpV6NetEntry(ref MibIpnetRow2 row)
        {
            // A null source address lets the system pick which local address to use.
            return ResolveIpNetEntry2(ref row, IntPtr.Zero);
        }

        public NetworkInterface[] GetAllNetworkInterfaces()
        {
            // Served from the cache instead of querying the adapters each time.
            return cache.GetAllNetworkInterfaces();
        }
    }
}
