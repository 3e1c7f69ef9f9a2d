/*
 * Resolves local and next-hop addressing for packet capture: the outgoing interface, its IPv4 or
 * IPv6 source address and MAC, and the gateway or target MAC, using a routing helper together with
 * the capture devices that PcapDotNet enumerates. The Try methods start from the address chosen by
 * the routing lookup, or from the configured interface address, and hand it to the internal
 * overload. That overload filters capture devices by a matching Up interface and gateway, narrows
 * them to the requested IP, then orders each device's IPv4 addresses by
 * duplicate-address-detection state and takes the first match. The device list is cached
 * process-wide in MemoryCache and evicted after any failed match, so the next call enumerates
 * devices again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PcapDotNet.Core;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Probe.Contract.Models;
using System.Runtime.Caching;
using System.Text;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// Stateless apart from its two helpers and the shared device cache, so the Default instance
    /// can be used from several threads; the cache is guarded by a static lock.
    /// </summary>
    public sealed class LocalIpMacResolver
    {
        private static readonly Log Logger = new Log();

        /// <summary>
        /// Key under which the enumerated capture device list is stored in MemoryCache.Default,
        /// shared by every instance in the process.
        /// </summary>
        private const string AllPacketDevicesCacheKey = "NetPath_AllPacketDevices";
        /// <summary>
        /// Serialises device enumeration so concurrent cache misses enumerate devices only once.
        /// </summary>
        private static readonly object AllLocalMachineSyncRoot = new object();

        /// <summary>
        /// Process-wide instance whose routing helper and resolver share the same IpHelper.Default.
        /// </summary>
        public static readonly LocalIpMacResolver Default = new LocalIpMacResolver(new RoutingHelper(IpHelper.Default), IpHelper.Default);

        private readonly RoutingHelper routingHelper;
        private readonly IpHelper ipHelper;

        /// <summary>
        /// Internal so other code can supply its own helpers instead of the process-wide ones.
        /// </summary>
        internal LocalIpMacResolver(RoutingHelper routingHelper, IpHelper ipHelper)
        {
            this.routingHelper = routingHelper;
            this.ipHelper = ipHelper;
        }

        public string GetNextHopGatewayMacAddress(IPAddress targetIp)
        {
            // A null target has no route of its own, so the MAC comes from scanning the gateways
            // of Up interfaces.
            if (targetIp == null)
            {
                return GetDefaultGatewayMacAddress(null);
            }

            return routingHelper.GetNextHopGatewayMacAddress(targetIp);
        }

        /// <summary>
        /// Called only with a null target. If the routing helper gives a positive index for it, the
        /// scan narrows to the IPv4 interface with that index; otherwise every Up interface is
        /// tried in order.
        /// </summary>
        private string GetDefaultGatewayMacAddress(IPAddress targetIp)
        {
            long interfaceIndex = routingHelper.GetOutgoingInterfaceIndex(targetIp);
            var interfaces = routingHelper.GetAllNetworkInterfaces().Where(f => f.OperationalStatus == OperationalStatus.Up).ToArray();
            if (interfaceIndex > 0)
            {
                Logger.DebugFormat("Start checking network interface (index: {0}) for its gateways", interfaceIndex);

                interfaces =
                    interfaces
                    .Where(x => x.Supports(NetworkInterfaceComponent.IPv4)
                                && x.GetIPProperties().GetIPv4Properties().Index == interfaceIndex)
                    .ToArray();
            }

            // Either no interface is Up, or none has the reported index.
            if (interfaces.Length == 0)
            {
                Logger.Error($"Failed to find matching interface using best interface index: {interfaceIndex}", ErrCode.From(ValteMex.NetPath.Shared.ErrorCodes.Codes.Probe.IpMacResolverFailedToMatchingInterfaceUsingBestInterfaceIndex));
                return string.Empty;
            }

            foreach (var networkInterface in interfaces)
            {
                var v4Props = networkInterface.Supports(NetworkInterfaceComponent.IPv4) ? networkInterface.GetIPProperties().GetIPv4Properties() : null;
                var gws = networkInterface.GetIPProperties().GatewayAddresses.Where(d => d.Address.AddressFamily == AddressFamily.InterNetwork && !d.Address.Equals(IPAddress.Any)).Select(d => IPAddress.Parse(d.Address.ToString()));

                foreach (var gw in gws)
                {
                    var ip = routingHelper.GetInterfaceIp(networkInterface, gw);
                    Logger.Debug($"Looking for GW mac for  Interface ip {ip} ");
                    var macAddress = routingHelper.GetMacAddress(ip, gw);
                    // After the filter above, every interface left has this index, so when the
                    // index is positive the first IPv4 gateway decides the result, even when its
                    // MAC is empty. With no index, gateways are tried until one yields a non-empty
                    // MAC.
                    if (interfaceIndex > 0 && v4Props?.Index == interfaceIndex)
                    {
                        return macAddress;
                    }

                    if (!string.IsNullOrEmpty(macAddress))
                    {
                        return macAddress;
                    }
                }
            }

            // Reached when no interface had a usable gateway MAC.
            var interfacesString = string.Join(",", interfaces.Select(i => i.ToFormattedString()));
            Logger.Warn($"No interface selected. InterfaceIndex {interfaceIndex} All matching interfaces: {interfacesString}");
            return string.Empty;
        }

        /// <summary>
        /// With a known interface index, returns that interface's physical address as
        /// colon-separated upper-case hex, e.g. bytes 00 1A 2B become "00:1A:2B". If no IPv4
        /// interface has that index, FirstOrDefault yields null, not an empty string.
        /// </summary>
        public string GetOutgoingInterfaceMacAddress(IPAddress targetIp)
        {
            long interfaceIndex = routingHelper.GetOutgoingInterfaceIndex(targetIp);
            if (interfaceIndex > 0)
            {
                string macAddressFromTargetIpInterface =
                    routingHelper.GetAllNetworkInterfaces()
                    .Where(x => x.Supports(NetworkInterfaceComponent.IPv4) && x.GetIPProperties().GetIPv4Properties().Index == interfaceIndex)
                    .Select(y => string.Join(":", y.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2"))))
                    .FirstOrDefault();

                return macAddressFromTargetIpInterface;
            }

            // Without an index, only a null target falls back to the default gateway MAC; any
            // other target gives an empty string.
            return targetIp == null ? GetDefaultGatewayMacAddress(targetIp) : string.Empty;
        }

        /// <summary>
        /// Uses the mask of the unicast entry on the outgoing interface that equals localIp; if
        /// localIp is not on that interface, the answer is false.
        /// </summary>
        public bool IsTargetAndOutgoingIpAddressOnSameSubnet(IPAddress localIp, IPAddress targetIp)
        {
            long interfaceIndex = routingHelper.GetOutgoingInterfaceIndex(targetIp);

            if (interfaceIndex <= 0)
            {
                return false; // we don't know which interface is being used, assume not on same subnet
            }

            var interfaceToSend =
                routingHelper.GetAllNetworkInterfaces()
                .Where(x => x.Supports(NetworkInterfaceComponent.IPv4) && x.GetIPProperties().GetIPv4Properties().Index == interfaceIndex)
                .FirstOrDefault();

            if (interfaceToSend == null)
            {
                return false;
            }

            var subnet =
                interfaceToSend.GetIPProperties().UnicastAddresses
                .Where(w => w.Address.Equals(localIp))
                .Select(s => s.IPv4Mask)
                .FirstOrDefault();

            if (subnet == null)
            {
                return false;
            }

            uint localIpOnOutgoingInterface = BitConverter.ToUInt32(localIp.GetAddressBytes(), 0) & BitConverter.ToUInt32(subnet.GetAddressBytes(), 0);
            uint targetIpOnOutgoingInterface = BitConverter.ToUInt32(targetIp.GetAddressBytes(), 0) & BitConverter.ToUInt32(subnet.GetAddressBytes(), 0);

            return localIpOnOutgoingInterface == targetIpOnOutgoingInterface;
        }

        public IPAddress GetOutgoingInterfaceIpAddress(IPAddress targetIp)
        {
            return routingHelper.GetInterfaceIp(targetIp);
        }

        public string GetTargetIpMacAddress(IPAddress sourceIp, IPAddress targetIp)
        {
            return routingHelper.GetMacAddress(sourceIp, targetIp);
        }

        /// <summary>
        /// Public entry point for a target address. IPv6 targets go to the IPv6 path; a null target
        /// or an IPv4 target goes through the IPv4 device matching.
        /// </summary>
        public bool TryGetLocalIpMacAddress(IPAddress targetIp, out LivePacketDevice matchingInterface, out IPAddress localInterfaceIp, out string localInterfaceMac)
        {
            if (targetIp?.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return TryGetLocalIpV6MacAddress(targetIp, out matchingInterface, out localInterfaceIp, out localInterfaceMac);
            }

            IPAddress interfaceIp = GetOutgoingInterfaceIpAddress(targetIp);
            Logger.Debug($"Outgoing interface for target ip {targetIp} is {interfaceIp}");
            // True only when the routing lookup supplied the address. A configured fallback counts
            // as not routable, which makes the device filter also require an IPv4 gateway.
            bool isInterfaceAddressDetected = interfaceIp != null;
            string tIpv4AsString = interfaceIp?.ToString();
            if (tIpv4AsString == null)
            {
                // the interface ip may be explicitly configured in the settings
                tIpv4AsString = Settings.Instance.InterfaceIpAddress;
            }
            var res = TryGetLocalIpMacAddress(tIpv4AsString, isInterfaceAddressDetected, GetAllPacketDevices(), out matchingInterface, out localInterfaceIp, out localInterfaceMac);

            if (!res)
            {
                // Evicting the cache means a later attempt re-enumerates devices, so adapters that
                // appeared after caching can still be found.
                RemoveAllPacketDevicesFromCache();
            }

            return res;
        }

        /// <summary>
        /// Matches a caller-supplied address string. It always passes false for the routable flag,
        /// so devices must also have a usable IPv4 gateway.
        /// </summary>
        public bool TryGetLocalIpMacAddress(string interfaceIpToMatch, out LivePacketDevice matchingInterface, out IPAddress localInterfaceIp, out string localInterfaceMac)
        {
            string localIpToMatch = interfaceIpToMatch ?? Settings.Instance.InterfaceIpAddress;

            var res = TryGetLocalIpMacAddress(localIpToMatch, false, GetAllPacketDevices(), out matchingInterface, out localInterfaceIp, out localInterfaceMac);

            if (!res)
            {
                RemoveAllPacketDevicesFromCache();
            }

            return res;
        }

        /// <summary>
        /// IPv6: the source address of the best route, the capture device that holds it and the MAC of its
        /// interface. A failed match drops the cached device list, as for IPv4.
        /// </summary>
        private bool TryGetLocalIpV6MacAddress(IPAddress targetIp, out LivePacketDevice matchingInterface, out IPAddress localInterfaceIp, out string localInterfaceMac)
        {
            // Only the source address of the IPv6 route is used here; the other two route outputs
            // are discarded.
            var sourceIp = localInterfaceIp = routingHelper.GetIpV6Route(targetIp, out _, out _);
            // Takes the first live capture device that lists the source address among its IPv6
            // addresses.
            matchingInterface = GetAllPacketDevices().OfType<LivePacketDevice>()
                .FirstOrDefault(d => d.Addresses.Any(a => a.Address is IpV6SocketAddress v6 && IPAddress.Parse(v6.Address.ToString()).Equals(sourceIp)));
            var networkInterface = routingHelper.GetAllNetworkInterfaces()
                .FirstOrDefault(i => i.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(sourceIp)));
            // The MAC is filled in whenever an interface carries the source address, even if no
            // capture device matched and the method then returns false.
            localInterfaceMac = networkInterface == null
                ? string.Empty
                : string.Join(":", networkInterface.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2")));

            if (matchingInterface != null && networkInterface != null)
            {
                return true;
            }

            Logger.Error($"Found no interface with the IPv6 source address {sourceIp} for {targetIp}. Error code: {ValteMex.NetPath.Shared.ErrorCodes.Codes.Probe.IpMacResolverFoundNoMatchingInterface}");
            RemoveAllPacketDevicesFromCache();
            return false;
        }

        /// <summary>
        /// Double-checked caching: a hit returns without locking, and a miss re-checks under the
        /// lock before enumerating. The entry expires after the configured number of minutes, or
        /// earlier if a failed match evicts it.
        /// </summary>
        private ReadOnlyCollection<IPacketDevice> GetAllPacketDevices()
        {
            // caching list of live packet devices
            var cachedDevices = MemoryCache.Default.Get(AllPacketDevicesCacheKey) as ReadOnlyCollection<IPacketDevice>;
            if (cachedDevices != null)
            {
                return cachedDevices;
            }

            lock (AllLocalMachineSyncRoot)
            {
                cachedDevices = MemoryCache.Default.Get(AllPacketDevicesCacheKey) as ReadOnlyCollection<IPacketDevice>;
                if (cachedDevices != null)
                {
                    return cachedDevices;
                }
                Logger.Debug("getting all packet devices using PcapDotNet AllLocalMachine method");
                // The enumeration is materialised into a list before caching, so later readers
                // share the same snapshot.
                cachedDevices = new ReadOnlyCollection<IPacketDevice>(LivePacketDevice.AllLocalMachine.Select(x => (IPacketDevice)x).ToList());

                MemoryCache.Default.Set(AllPacketDevicesCacheKey, cachedDevices, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes) });

                return cachedDevices;
            }
        }

        private void RemoveAllPacketDevicesFromCache()
        {
            MemoryCache.Default.Remove(AllPacketDevicesCacheKey);
        }

        /// <summary>
        /// Core IPv4 match over an explicit device list. The out values are reset first, so every
        /// failure path leaves null, an empty MAC and a null device.
        /// </summary>
        internal bool TryGetLocalIpMacAddress(string localIpToMatch, bool isLocalIpFromRoutableInterface, ReadOnlyCollection<IPacketDevice> devices,
            out LivePacketDevice matchingInterface, out IPAddress matchingLocalInterfaceIp, out string matchingLocalInterfaceMac)
        {
            matchingLocalInterfaceIp = null;
            matchingLocalInterfaceMac = string.Empty;
            matchingInterface = null;

            if (devices.Count == 0)
            {
                Logger.Error($"Failed to load LivePacketDevices. Error code: {ValteMex.NetPath.Shared.ErrorCodes.Codes.Probe.IpMacResolverFailedToLoadLivePacketDevices}");
                return false;
            }

            LogInterfaceAddresses(devices.ToArray());

            // Only interfaces that are Up take part in the gateway check below.
            var interfaces = routingHelper.GetAllNetworkInterfaces().Where(f => f.OperationalStatus == OperationalStatus.Up).ToArray();
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"{nameof(TryGetLocalIpMacAddress)}, {nameof(localIpToMatch)} = {localIpToMatch}, {nameof(isLocalIpFromRoutableInterface)} = {isLocalIpFromRoutableInterface},{Environment.NewLine}" +
                             $"packet devices: {devices.Count},{Environment.NewLine}" +
                             $"Up Interfaces ({interfaces.Length}): {string.Join(",", interfaces.Select(i => new { Name = i.Name, Description = i.Description }))}");
            }

            // When the address came from the routing lookup the gateway check is skipped; for a
            // configured or supplied address, a device must also belong to an interface with a
            // real IPv4 gateway.
            var ipV4Interfaces = devices.Where(x => HasValidGateway(x, !isLocalIpFromRoutableInterface, interfaces)).ToArray();

            if (ipV4Interfaces.Length == 0)
            {
                Logger.Error($"Found no IPv4 interfaces. Failed to get local interface IP and Mac address. Routable Interface: {isLocalIpFromRoutableInterface}");
                return false;
            }

            // An unparseable or null string leaves localIp null, so all candidate devices stay in
            // play and the first ordered address wins.
            var ipMatchingInterfaces = IPAddress.TryParse(localIpToMatch, out var localIp) ? GetInterfacesWithIp(ipV4Interfaces, localIp).ToArray() : ipV4Interfaces;

            // If no device carries the requested IP, all devices are searched. The match below
            // still needs that IP, though, so this only changes the log output unless localIp
            // is null.
            if (ipMatchingInterfaces.Length == 0)
            {
                ipMatchingInterfaces = ipV4Interfaces;
            }

            LogInterfaceAddresses(ipMatchingInterfaces);

            // Duplicate-address-detection state is read once per call and reused for every device
            // in the loop.
            var ipHelperLib = new WinIPHelper(ipHelper);
            var dadConfig = ipHelperLib.GetIPsDadState();

            foreach (var ipInterface in ipMatchingInterfaces)
            {
                Logger.Debug($"Addresses {ipInterface.Name} / {ipInterface.Description} Addresses: {string.Join(";", ipInterface.Addresses)}");
                IPAddress parsedIp = null;
                // The Select reads parsedIp, which the Where has just set for the same element.
                // This works only because the two steps run lazily, one element at a time. If the
                // Where were materialized first, every element would take the last parsed address.
                var internetAddresses = ipInterface.Addresses.Where(adr => adr.Address is IpV4SocketAddress && IPAddress.TryParse(((IpV4SocketAddress)adr.Address).Address.ToString(), out parsedIp)).Select(sd => parsedIp);
                Logger.Debug($"Interface {ipInterface.Name} / {ipInterface.Description} Addresses: {string.Join(";", internetAddresses)}");

                // Returns a materialised list, so the MAC lookups run once even though the result
                // is enumerated twice below.
                var tuples = OrderAddresses(internetAddresses, dadConfig);

                LogOrderedIps(tuples, localIp);

                // With no requested IP the best-ordered address is taken; otherwise only an exact
                // address match counts.
                var match = tuples.FirstOrDefault(t => localIp == null || localIp.Equals(t.Item2));

                if (match != null)
                {
                    matchingLocalInterfaceIp = match.Item2;
                    matchingLocalInterfaceMac = match.Item1;
                    // If the device is not a LivePacketDevice this stays null, yet the method
                    // still reports success.
                    matchingInterface = ipInterface as LivePacketDevice;

                    return true;
                }
            }

            Logger.Error($"Found no matching interface. Error code: {ValteMex.NetPath.Shared.ErrorCodes.Codes.Probe.IpMacResolverFoundNoMatchingInterface}");
            return false;
        }

        /// <summary>
        /// Lazily yields each device at most once, stopping at its first IPv4 address equal to
        /// matchingIp.
        /// </summary>
        private IEnumerable<IPacketDevice> GetInterfacesWithIp(IPacketDevice[] ipV4Interfaces, IPAddress matchingIp)
        {
            foreach (var ipV4Iface in ipV4Interfaces)
            {
                foreach (var addr in ipV4Iface.Addresses)
                {
                    if (Ipv4AddressEquals(addr.Address as IpV4SocketAddress, matchingIp))
                    {
                        yield return ipV4Iface;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A device is valid when some Up IPv4 interface shares one of its IPv4 addresses and, if
        /// requested, has an IPv4 gateway other than 0.0.0.0. The scan stops at the first interface
        /// that satisfies this.
        /// </summary>
        private bool HasValidGateway(IPacketDevice device, bool needValidateGateway, NetworkInterface[] interfaces)
        {
            Logger.Debug($"HasValidGateway, argument needValidateGateway is {needValidateGateway}");

            var deviceAddresses = device.Addresses;

            bool anyGwValid = false;

            if (Logger.IsDebugEnabled)
            {
                var deviceAddressDetails = string.Join(Environment.NewLine,
                    deviceAddresses.Select(a => new { a.Address, Family = a.Address.Family, AType = a.Address.GetType(), IsIpV4 = a.Address is IpV4SocketAddress }));
                Logger.Debug($"device {device.Name} with description {device.Description}, deviceAddresses properties:{Environment.NewLine}{deviceAddressDetails}");
            }

            foreach (var networkInterface in interfaces)
            {
                Logger.Debug($"interface {networkInterface.Name} with description: {networkInterface.Description}");
                if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                {
                    Logger.Debug($"interface does not support IPv4, continue to next iteration of the loop");
                    continue;
                }

                var networkProps = networkInterface.GetIPProperties();
                bool isAddressValid = false;
                Logger.Debug($"interface has {networkProps.UnicastAddresses.Count} unicast addresses");
                foreach (var unicastAddress in networkProps.UnicastAddresses)
                {
                    Logger.Debug($"unicastAddress: {unicastAddress.Address}");

                    // Unicast addresses may be IPv6; their string form never equals an IPv4 device
                    // address, so they do not match.
                    if (deviceAddresses.Any(da => da.Address.Family.Equals(SocketAddressFamily.Internet) && da.Address is IpV4SocketAddress &&
                                              Ipv4AddressEquals(((IpV4SocketAddress)da.Address), unicastAddress.Address)))
                    {
                        isAddressValid = true;
                        break;
                    }
                }

                if (!isAddressValid)
                {
                    Logger.Debug("No address from device.Addresses that is of type IPv4Socketaddress and from Internet family equals to any of interface unicast addresses, continue to next iteration of the loop");
                    continue;
                }

                Logger.Debug($"GatewayAddresses: {string.Join(",", networkProps.GatewayAddresses.Select(ga => new { ga.Address, ga.Address.AddressFamily }))}");
                // Without gateway validation, sharing an address is enough for the device to be
                // accepted.
                if (needValidateGateway)
                {
                    if (!networkProps.GatewayAddresses.Any(g => g.Address.AddressFamily.Equals(AddressFamily.InterNetwork) && !g.Address.Equals(IPAddress.Any)))
                    {
                        continue;
                    }
                }

                Logger.Debug($"interface {networkInterface.Name} with description: {networkInterface.Description} contains gatewayAddress that is of InterNetwork address family and its address does not equal 0.0.0.0");
                anyGwValid = true;
                break;
            }

            Logger.Debug($"anyGwValid {anyGwValid} Logger.IsDebugEnabled {Logger.IsDebugEnabled}");
            if (!anyGwValid && Logger.IsDebugEnabled)
            {
                Logger.Debug($"Invalid gateway skipped for device named {device.Name} with IPs {string.Join(",", device.Addresses)}");
            }

            return anyGwValid;
        }

        /// <summary>
        /// Compares the textual forms of the addresses. A null or non-IPv4 device address gives
        /// false; matchingIp must not be null.
        /// </summary>
        private static bool Ipv4AddressEquals(IpV4SocketAddress address, IPAddress matchingIp)
        {
            return address != null && address.Address.ToString().Equals(matchingIp.ToString(), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Pairs each address with its MAC and drops pairs whose lookup threw or returned null; an
        /// empty MAC is kept. The sort is stable. For example, a Preferred address ranks 0,
        /// Duplicate ranks 1, any other DAD state ranks 2, and an address with no DAD entry (or
        /// with null dadConfig) ranks int.MaxValue and so comes last.
        /// </summary>
        private IEnumerable<Tuple<string, IPAddress>> OrderAddresses(IEnumerable<IPAddress> internetAddresses, List<WinIPHelper.AdapterAddress> dadConfig)
        {
            return
                internetAddresses
                .Select(addr =>
                {
                    string mac = null;
                    try
                    {
                        mac = routingHelper.GetMacAddress(addr);
                    }
                    catch
                    {
                        Logger.DebugFormat("failed to get MAC address for interface IP: {0}", addr);
                    }

                    return new Tuple<string, IPAddress>(mac, addr);
                })
                .Where(t => t.Item1 != null)
                .OrderBy(a =>
                {
                    // A DAD entry counts only when both its adapter MAC, ignoring case, and its IP
                    // equal the pair's.
                    var dadState = dadConfig?.FirstOrDefault(aa => aa.AdapterPhysicalAddress.Equals(a.Item1, StringComparison.InvariantCultureIgnoreCase) &&
                                                                  a.Item2.Equals(aa.IPAddress));
                    if (dadState == null)
                    {
                        return int.MaxValue;
                    }
                    switch (dadState.DadState)
                    {
                        case DuplicateAddressDetectionState.Duplicate:
                            return 1;
                        case DuplicateAddressDetectionState.Preferred:
                            return 0;
                    }
                    return 2;
                }).ToList();
        }

        /// <summary>
        /// Builds the text only when debug logging is on, so nothing is enumerated otherwise; a
        /// null localIp shows as not equal.
        /// </summary>
        private static void LogOrderedIps(IEnumerable<Tuple<string, IPAddress>> tuples, IPAddress localIp)
        {
            if (!Logger.IsDebugEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Ordered interfaces");

            foreach (var t in tuples)
            {
                sb.AppendLine(string.Format(" MAC {0} IP {1} Local {2} Equals to local {3})", t.Item1, t.Item2, localIp, t.Item2.Equals(localIp)));
            }

            Logger.Debug(sb.ToString());
        }

        /// <summary>
        /// Numbers the devices from 1 and prints "Empty" for a device with no addresses; does
        /// nothing unless debug logging is on.
        /// </summary>
        private static void LogInterfaceAddresses(IEnumerable<IPacketDevice> ipMatchingInterfaces)
        {
            if (!Logger.IsDebugEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.Append("ipMatchingInterfaces: ");
            int idx = 1;
            foreach (var interfaceAddress in ipMatchingInterfaces)
            {
                sb.Append(($"{idx++}. Name: {interfaceAddress.Name}, Description: {interfaceAddress.Description}, ") +
                          $"Addresses: {Environment.NewLine}" +
                          $"{(interfaceAddress.Addresses.Count > 0 ? string.Join(Environment.NewLine, interfaceAddress.Addresses) : "Empty")}{Environment.NewLine}");
            }

            Logger.Debug(sb.ToString());
        }
    }
}
