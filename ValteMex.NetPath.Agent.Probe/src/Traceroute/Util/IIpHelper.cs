/*
 * Route, interface and neighbor lookups whose signatures follow the Windows IP Helper functions:
 * each returns an int, and its results come back through out or ref parameters; SendArp fills a
 * MAC buffer and updates its length.
 */
using System;
using System.Net.NetworkInformation;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal interface IIpHelper
    {
        int SendArp(UInt32 destIp, UInt32 srcIp, byte[] macAddress, ref UInt32 macAddressLength);
        int GetBestInterfaceIndex(UInt32 destAddr, out UInt32 bestIfIndex);
        int GetBestRouteEntry(UInt32 dwDestAddr, UInt32 dwSourceAddr, out MibIpforwardRow pBestRoute);
        int GetBestIpV6RouteEntry(ref SockaddrInet destinationAddress, out MibIpforwardRow2 bestRoute, out SockaddrInet bestSourceAddress);
        int ResolveIpV6NetEntry(ref MibIpnetRow2 row);
        NetworkInterface[] GetAllNetworkInterfaces();
    }
}
