using System;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;

namespace ValteMex.FreeTools.TracerouteNG.DataComponents
{
    /// <summary>
    /// One row of the hop table: the hop's values under the names the Hops section binds.
    /// </summary>
    public class TraceRouteHopDisplay
    {
        private readonly ITraceRouteHop hop;

        public TraceRouteHopDisplay(ITraceRouteHop hop)
        {
            this.hop = hop;
        }

        public int Ttl => hop.Ttl;
        public TraceStatus Status => hop.Status;
        public bool IsEndpoint => hop.IsEndpoint;
        public double AvgLatencySmoothed => hop.AvgLatencySmoothed;

        public string HopDisplay => hop.Ttl.ToString();
        /// <summary>
        /// A hop that never answered shows "*".
        /// </summary>
        public string Address => string.IsNullOrEmpty(hop.IpAddress) ? "*" : hop.IpAddress;
        public object DomainNameDisplay { get; set; }
        /// <summary>
        /// Loss in percent; empty until the hop has been probed.
        /// </summary>
        public double? PacketLossDisplay => hop.TotalPings == 0 ? null : 100 * hop.PacketLoss;
        public double? CurrentLatency => hop.IsTimeoutHop ? null : hop.Latency;
        public double? AvgLatencyDisplay => hop.Latencies.Count == 0 ? null : hop.AvgLatencySmoothed;
        public string LatencyBar { get; set; }

        /// <summary>
        /// The endpoint shows the target as the user typed it, with the port; other hops show their
        /// reverse DNS name once the lookup has answered.
        /// </summary>
        public object GetDomainNameDisplay(string unresolvedIpAddress, int destinationPort, bool disableDnsLookup)
        {
            if (IsEndpoint)
                return $"{unresolvedIpAddress}:{destinationPort}";
            return disableDnsLookup || string.IsNullOrEmpty(hop.IpAddress) ? string.Empty : DnsManager.GetHostNameForIp(hop.IpAddress);
        }

        /// <summary>
        /// A bar of the smoothed average latency against the chart's scale, one character short of
        /// the column so the divider fits.
        /// </summary>
        public string GetHopBar(char bar, double maxLatency, int width)
        {
            if (maxLatency <= 0 || hop.Latencies.Count == 0)
                return string.Empty;
            var length = (int)Math.Round((width - 1) * Math.Min(AvgLatencySmoothed, maxLatency) / maxLatency);
            return new string(bar, Math.Max(1, length));
        }

        /// <summary>
        /// A hop whose address changed stands out; the others keep the section's colour.
        /// </summary>
        public ConsoleColor? GetHopBackgroundColor() => hop.IpAddressChanged ? ConsoleColor.DarkMagenta : null;
    }
}
