/*
 * Extension methods for System.Net.NetworkInformation types. One renders a network interface as a
 * one-line description of its name, IPv4 support, IPv4 index and gateways. The other reads an
 * address's duplicate address detection state, falling back to Preferred where the runtime throws
 * NotImplementedException.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    public static class NetworkInterfaceExtension
    {
        public static string ToFormattedString(this NetworkInterface i)
        {
            var props = i.GetIPProperties();
            var supportsIpv4 = i.Supports(NetworkInterfaceComponent.IPv4);
            // IPv4 properties are fetched only when IPv4 is supported, so an IPv6-only interface
            // formats its Index as empty text.
            var ipv4props = supportsIpv4 ? props.GetIPv4Properties() : null;
            // No gateways gives an empty string.
            var gateways = string.Join(",", props.GatewayAddresses.Select(g => g.Address));

            return string.Format("Interface {0} SupportsIpv4 {1} Index {2} Gateways {3}",
                i.Name,
                supportsIpv4,
                ipv4props?.Index,
                gateways);
        }

        /// <summary>
        /// Mono does not implement DuplicateAddressDetectionState; an address that Linux lists on
        /// an interface is in use, so it counts as Preferred there.
        /// </summary>
        public static DuplicateAddressDetectionState GetDadState(this UnicastIPAddressInformation address)
        {
            try
            {
                return address.DuplicateAddressDetectionState;
            }
            catch (NotImplementedException)
            {
                return DuplicateAddressDetectionState.Preferred;
            }
        }
    }
}
