/*
 * Finds, for a probe target, the outgoing route, the local IPv4 source address on that route and
 * the MAC address of the next hop, all through the injected IIpHelper. For IPv4, the best-route
 * lookup yields an interface index and a gateway. The index is matched to a NetworkInterface, one
 * of its preferred unicast addresses is picked by closest prefix to the gateway, and an ARP
 * request from that source resolves the gateway MAC. Resolved MACs go into the process-wide
 * MemoryCache under a static reader-writer lock, so every instance shares them and falls back to
 * them when ARP fails or when useCachedResultsOnly is set. IPv6 takes a separate
 * route-then-neighbour path that never touches the cache.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Threading;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.NetPath.Shared.Extensions;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal class RoutingHelper
    {
        private static readonly Orion.NetPath.Logging.Log Logger = new Orion.NetPath.Logging.Log();
        /// <summary>
        /// MemoryCache.Default is one cache for the whole process, so MAC entries written here are
        /// visible to every RoutingHelper instance.
        /// </summary>
        private static readonly ObjectCache Cache = MemoryCache.Default;
        /// <summary>
        /// Static like the cache, so MAC reads and writes from all instances are serialized against
        /// one another.
        /// </summary>
        private static readonly ReaderWriterLockSlim MemoryCacheLock = new ReaderWriterLockSlim();
        /// <summary>
        /// When true, GetMacAddress sends no ARP request and answers only from the cache, throwing
        /// when the gateway has no entry.
        /// </summary>
        internal bool useCachedResultsOnly = false;

        /// <summary>
        /// Returned for a null target or a failed lookup; the method returns long, so this sentinel
        /// cannot collide with any uint interface index.
        /// </summary>
        private const long InvalidInterfaceIndex = -1;

        private readonly IIpHelper ipHelper;

        internal RoutingHelper(IIpHelper ipHelper)
        {
            this.ipHelper = ipHelper;
        }

        internal NetworkInterface[] GetAllNetworkInterfaces()
        {
            return this.ipHelper.GetAllNetworkInterfaces();
        }

        /// <summary>
        /// Resolves without choosing a source address: the null interface IP becomes source 0 in
        /// the ARP call.
        /// </summary>
        public string GetMacAddress(IPAddress gatewayIp)
        {
            if (gatewayIp == null)
            {
                throw new ArgumentNullException("gatewayIp");
            }
            if (gatewayIp.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Address must be IPv4.");
            }
            return GetMacAddress(null, gatewayIp);
        }

        public string GetNextHopGatewayMacAddress(IPAddress targetIp)
        {
            // A null target fails this test and falls through to GetBestRouteEntry, which returns
            // null for it.
            if (targetIp?.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // The route's interface index and next hop feed neighbour resolution; a failed
                // route lookup gives null without resolving anything.
                return GetIpV6Route(targetIp, out var interfaceIndex, out var nextHop) != null ? GetIpV6NeighbourMacAddress(interfaceIndex, nextHop) : null;
            }

            var route = this.GetBestRouteEntry(targetIp);
            // An IPv4 target reached with no gateway (next hop 0) yields no RouteInfo, so the
            // result is null here.
            return route != null ? GetMacAddress(GetInterfaceIp(route.InterfaceIndex, route.NextHopGatewayIp), route.NextHopGatewayIp) : null;
        }

        /// <summary>
        /// Same route lookup as the IPv4 MAC path, stopping at the source address; null for a null
        /// target, a failed lookup or a zero next hop.
        /// </summary>
        public IPAddress GetInterfaceIp(IPAddress targetIp)
        {
            var route = this.GetBestRouteEntry(targetIp);
            return route != null ? GetInterfaceIp(route.InterfaceIndex, route.NextHopGatewayIp) : null;
        }

        /// <summary>
        /// IPv6: the source address of the best route to the target, or null when there is none; with the
        /// route's interface and next hop (the target itself when it is on-link).
        /// </summary>
        public IPAddress GetIpV6Route(IPAddress targetIp, out uint interfaceIndex, out IPAddress nextHop)
        {
            var destination = new SockaddrInet(targetIp);
            var returnCode = this.ipHelper.GetBestIpV6RouteEntry(ref destination, out var row, out var source);
            // Both out values are set from the row even when the lookup fails, so callers check
            // the returned address before using them.
            interfaceIndex = row.InterfaceIndex;
            nextHop = row.NextHop.ToIpAddress();
            // An unspecified next hop means the target is on-link, so the neighbour to resolve is
            // the target itself.
            if (nextHop.Equals(IPAddress.IPv6Any))
            {
                nextHop = targetIp;
            }

            Logger.DebugFormat("GetBestRoute2 for TargetIp {0} returns {1}, nextHop: {2}, ifIndex: {3}, source: {4}", targetIp, returnCode, nextHop, interfaceIndex, source.ToIpAddress());
            return returnCode == 0 ? source.ToIpAddress() : null;
        }

        /// <summary>
        /// IPv6: the MAC of a neighbour on the interface, formatted as GetMacAddress formats it; null when it
        /// does not resolve.
        /// </summary>
        public string GetIpV6NeighbourMacAddress(uint interfaceIndex, IPAddress neighbourIp)
        {
            // The 32-byte buffer receives the hardware address; only PhysicalAddressLength bytes
            // of it are formatted below.
            var row = new MibIpnetRow2 { Address = new SockaddrInet(neighbourIp), InterfaceIndex = interfaceIndex, PhysicalAddress = new byte[32] };
            var returnCode = this.ipHelper.ResolveIpV6NetEntry(ref row);
            if (returnCode != 0)
            {
                Logger.Warn($"Neighbour resolution failed. Result {returnCode} Ip {neighbourIp} InterfaceIndex {interfaceIndex}");
                return null;
            }

            // Uppercase hex pairs joined by colons, e.g. a 6-byte address
            // 0x00,0x1A,0x2B,0x3C,0x4D,0x5E gives 00:1A:2B:3C:4D:5E.
            return string.Join(":", row.PhysicalAddress.Take((int)row.PhysicalAddressLength).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Queries the IPv4 best route with source address 0 and reduces it to interface index plus
        /// gateway; a null target, a non-zero return code or a zero next hop all give null, while a
        /// non-IPv4 target throws.
        /// </summary>
        private RouteInfo GetBestRouteEntry(IPAddress targetIp)
        {
            if (targetIp == null)
            {
                return null;
            }
            if (targetIp.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Address must be IPv4.");
            }
            var returnCode = this.ipHelper.GetBestRouteEntry(ConvertToUint(targetIp), 0, out var row);
            if (returnCode != 0)
            {
                return null;
            }
            var nextHop = new IPAddress(row.DwForwardNextHop);
            var interfaceIndex = row.DwForwardIfIndex;
            Logger.DebugFormat("GetBestRoute for TargetIp {2} returns nextHop: {0}, ifIndex: {1}", nextHop, interfaceIndex, targetIp);

            return row.DwForwardNextHop != 0 ? new RouteInfo {InterfaceIndex = interfaceIndex, NextHopGatewayIp = nextHop} : null;
        }

        /// <summary>
        /// Null gives InvalidInterfaceIndex and non-IPv4 throws; any lookup failure after that also
        /// ends in InvalidInterfaceIndex.
        /// </summary>
        public long GetOutgoingInterfaceIndex(IPAddress targetIp)
        {
            if (targetIp == null)
            {
                return InvalidInterfaceIndex;
            }

            if (targetIp.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Address must be IPv4.");
            }
            return GetExitingInterfaceIndexInternal(targetIp);
        }

        public IPAddress GetInterfaceIp(long interfaceIndex, IPAddress gatewayIp)
        {
            // Finds the interface whose IPv4 index equals the route's index; no match gives a null
            // interface and so a null IP, while more than one match makes SingleOrDefault throw.
            var networkInterface = this.ipHelper.GetAllNetworkInterfaces()
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv4))
                .Select(thisInterface => new {thisInterface, ipv4Properties = thisInterface.GetIPProperties().GetIPv4Properties()})
                .Where(a => a.ipv4Properties != null && a.ipv4Properties.Index == interfaceIndex)
                .Select(a => a.thisInterface)
                .SingleOrDefault();
            return GetInterfaceIp(networkInterface, gatewayIp);
        }

        /// <summary>
        /// Validates both addresses as IPv4 (interfaceIp may be null), asks ARP for the gateway MAC
        /// and caches a success; after a failed or skipped ARP it returns the cached value or
        /// throws.
        /// </summary>
        public string GetMacAddress(IPAddress interfaceIp, IPAddress gatewayIp)
        {
            if (gatewayIp == null)
            {
                throw new ArgumentNullException("gatewayIp");
            }
            if (gatewayIp.AddressFamily != AddressFamily.InterNetwork 
                || interfaceIp != null && interfaceIp.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Address must be IPv4.");
            }

            Logger.Debug($"Getting Mac for GatewayIP {gatewayIp} Using sourceIp {interfaceIp}");

            // The buffer is sized for six bytes and macLength passes that size to SendArp by ref.
            byte[] macAddress = new byte[6];
            uint macLength = (uint)macAddress.Length;

            var remoteAddress = ConvertToUint(gatewayIp);
            var sourceAddress = interfaceIp == null ? 0 : ConvertToUint(interfaceIp);

            // Stays 0 when ARP is skipped, so the warning below is logged only for a request that
            // was sent and failed.
            int sendArpReturnCode = 0;
            if (!this.useCachedResultsOnly)
            {
                sendArpReturnCode = this.ipHelper.SendArp(remoteAddress, sourceAddress, macAddress, ref macLength);
            }

            if (sendArpReturnCode != 0)
            {
                Logger.Warn($"Arp Request failed. Result {sendArpReturnCode} Mac {string.Join("-", macAddress.Select(m => m.ToString("X2")))} GatewayIp {gatewayIp} InterfaceIp {interfaceIp} ");
            }

            if (this.useCachedResultsOnly || sendArpReturnCode != 0)
            {
                try
                {
                    MemoryCacheLock.EnterReadLock();
                    var macAddressFromCache = Cache.Get(GenerateMacAddressCacheKey(gatewayIp));
                    if (macAddressFromCache != null)
                    {
                        // Returning inside try still runs finally, which releases the read lock.
                        return macAddressFromCache as string;
                    }
                }
                catch
                {
                    // A cache read error is logged and swallowed, so it ends in the same exception
                    // as a cache miss.
                    Logger.Error($"Encounter errors when local Mac address from cache for {gatewayIp}.", ErrCode.From(Codes.Probe.IpMacResolverFailedWhenRetrievingLocalMacFromCache));
                }
                finally
                {
                    // The check avoids exiting a lock that EnterReadLock never acquired because it
                    // threw.
                    if (MemoryCacheLock.IsReadLockHeld)
                    {
                        MemoryCacheLock.ExitReadLock();
                    }
                }

                // Reached on a cache miss or cache read error, in cached-only mode as well as
                // after a failed ARP.
                throw new Exception("The ARP request failed.");
            }

            var macAddressString = "";

            // All six buffer bytes are formatted, whatever length ARP reported back in macLength.
            for (int i = 0; i <= 5; i++)
            {
                macAddressString += macAddress[i].ToString("X2") + ":";
            }

            macAddressString = macAddressString.TrimEnd(':');

            try
            {
                MemoryCacheLock.EnterWriteLock();
                // Each success overwrites the gateway's entry and restarts its expiry at now plus
                // the configured minutes.
                Cache.Set(GenerateMacAddressCacheKey(gatewayIp), 
                    macAddressString, 
                    new CacheItemPolicy
                    {
                        AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes) 
                    });
            }
            catch (Exception ex)
            {
                // A caching failure is only logged; the resolved MAC is still returned.
                Logger.Error($"Encounter errors when caching Mac address {macAddressString}: {ex}; Error code: {Codes.Probe.IpMacResolverFailedWhenCachingLocalMac}");
            }
            finally
            {
                if (MemoryCacheLock.IsWriteLockHeld)
                {
                    MemoryCacheLock.ExitWriteLock();
                }
            }

            Logger.DebugFormat("GatewayIp {0} is resolved to MacAddress: {1}", gatewayIp, macAddressString);
            return macAddressString;
        }

        /// <summary>
        /// Picks the interface's source address toward the gateway: IPv4 unicast addresses whose
        /// DAD state is Preferred, narrowed to those the local host name resolves to when any
        /// match, then the one closest in prefix to the gateway.
        /// </summary>
        public IPAddress GetInterfaceIp(NetworkInterface networkInterface, IPAddress gatewayIp)
        {          
            if (networkInterface == null)
            {
                Logger.Info("Failed  to find interface IP due to null interface");
                return null;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(
                    networkInterface?.GetIPProperties().UnicastAddresses.IsNullOrEmpty() == true
                        ? "Empty"
                        : string.Join(",", networkInterface?.GetIPProperties().UnicastAddresses.Select(ua => $"[{ua.Address}: {ua.GetDadState()}, DNSEligible = {ua.IsDnsEligible}]")));
            }

            var ips = networkInterface?.GetIPProperties().UnicastAddresses
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && DuplicateAddressDetectionState.Preferred == x.GetDadState())
                .ToArray();

            IPHostEntry hostEntry;
            try
            {
                // Addresses of the local host name stand for the DNS-eligible ones; a
                // SocketException leaves the list empty, so no narrowing happens.
                hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            }
            catch (SocketException ex)
            {
                hostEntry = new IPHostEntry { AddressList = new IPAddress[]{} };
                Logger.Info("Failed to get local ip address from local host name. " + ex.Message);
            }

            var dnsEnabledIpAddresses = hostEntry.AddressList;

            // If DNS eligible IP Address are available use it else use non DNS eligible address
            var result = ips.Any(ua => dnsEnabledIpAddresses.Contains(ua.Address)) ? ips.Where(ua => dnsEnabledIpAddresses.Contains(ua.Address)) : ips;

            var interfaceIp = SelectLongestPrefixMatchingIp(result.Select(ua => ua.Address).ToArray(), gatewayIp);
            Logger.InfoFormat("{0}found interface IP: {1}", interfaceIp == null ? "failed to " : "", interfaceIp);
            return interfaceIp;
        }

        internal IPAddress SelectLongestPrefixMatchingIp(IPAddress[] interfaceUnicastAddresses, IPAddress gatewayIp)
        {
            if (interfaceUnicastAddresses == null)
            {
                return null;
            }

            if (interfaceUnicastAddresses.Length <= 1 || gatewayIp == null)
            {
                return interfaceUnicastAddresses.FirstOrDefault();
            }
            // Host order makes the first octet the most significant byte, so a smaller XOR means
            // more shared leading bits.
            uint gwIp = ConvertToUint(gatewayIp, true);

            var result = interfaceUnicastAddresses
                .Select(a => new { distance = gwIp ^ ConvertToUint(a,true), interfaceIP = a })
                .OrderBy(a => a.distance)
                .FirstOrDefault();

            return result?.interfaceIP;
        }

        /// <summary>
        /// Exceptions from the helper are logged and, like a non-zero return code, end in
        /// InvalidInterfaceIndex.
        /// </summary>
        private long GetExitingInterfaceIndexInternal(IPAddress targetIp)
        {
            try
            {
                var returnCode = this.ipHelper.GetBestInterfaceIndex(ConvertToUint(targetIp), out var bestInterfaceIndex);
                if (returnCode == 0)
                {
                    return bestInterfaceIndex;
                }
                Logger.InfoFormat("Failed to get best interface for {0}", targetIp);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to get routing table. " + ex.Message, ErrCode.From(Codes.Probe.MacResolverFailedToGetRoutingTable, ex));
            }
            return InvalidInterfaceIndex;
        }

        /// <summary>
        /// Built by GetBestRouteEntry only when the route has a non-zero gateway.
        /// </summary>
        private class RouteInfo
        {
            public uint InterfaceIndex { get; set; }

            public IPAddress NextHopGatewayIp { get; set; }
        }

        internal uint ConvertToUint(IPAddress address, bool toHostOrder = false)
        {
            var addressBytes = address.GetAddressBytes();
            if (toHostOrder)
            {
                Array.Reverse(addressBytes);
            }
            return ((uint)addressBytes[3] << 24)
                   + ((uint)addressBytes[2] << 16)
                   + ((uint)addressBytes[1] << 8)
                   + addressBytes[0];
        }

        /// <summary>
        /// The key depends only on the gateway address, so the same gateway reached from different
        /// source addresses shares one cache entry.
        /// </summary>
        private string GenerateMacAddressCacheKey(IPAddress ip)
        {
            return $"Cyclops_LocalMacAddress_{ip?.ToString()}";
        }
    }
}
