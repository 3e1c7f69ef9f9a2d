/*
 * Holds the state of one traceroute hop probe. SetPacket records the sent packet's TTL,
 * identification and timestamp. A receive time turns into a latency sample, or the hop times out
 * after 2000 ms. Latency samples are stored per responding IP address, so Latencies always refers
 * to the list for the current address. Ping and timeout counters give the packet loss ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Client.Utility.Enum;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients
{
    public class TraceRouteHop : ITraceRouteHop
    {
        internal static readonly Log Logger = new Log();
        private readonly IList<string> addresses = new List<string>();

        private readonly Dictionary<string, List<double>> latenciesByIpAddress =
            new Dictionary<string, List<double>>();

        private readonly object latenciesLock = new object();
        private readonly int packetProcessingTimeout = 2000;

        private readonly List<double> smoothedLatencies = new List<double>();
        private double? currentLatency;
        private string ipAddress;
        private DateTime? timeReceived;

        public TraceRouteHop(int timeOut, ScanType scanType)
        {
            ScanType = scanType;
            TimeOut = timeOut;
        }

        /// <summary>
        /// Null assignments are ignored; negative values are clamped to 0 before being appended
        /// under the lock to the current address's sample list.
        /// </summary>
        public double? Latency
        {
            get => currentLatency;

            set
            {
                if (value == null) return;

                currentLatency = Math.Max(0, (double)value);

                lock (latenciesLock)
                {
                    Latencies.Add((double)currentLatency);
                }
            }
        }

        public double? LatencySmoothed
        {
            // Returns 0 when no smoothed value has been recorded yet.
            get => smoothedLatencies.LastOrDefault();

            set
            {
                // A null value is stored as 0, and the average is recomputed over every smoothed
                // value so far.
                smoothedLatencies.Add(value != null ? (double)value : 0);
                AvgLatencySmoothed = smoothedLatencies.Average();
            }
        }

        public Packet Packet { get; set; }

        public int TimeOut { get; }

        public bool DestinationReached { get; set; }

        public double AvgLatencySmoothed { get; set; }

        public IList<double> Latencies { get; private set; } = new List<double>();

        public int TotalPings { get; set; }

        public int TotalTimeouts { get; set; }

        /// <summary>
        ///     Identification number of the working packet which is used for tracerouting.
        /// </summary>
        public int Identification { get; set; }

        public string IpAddress
        {
            get => ipAddress;

            set
            {
                // IpAddressChanged is set only when both the old and new address are non-empty and
                // differ; it is never cleared here.
                if (!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(value) &&
                    IpAddress != value)
                    IpAddressChanged = true;

                ipAddress = value;

                // A null or empty value clears the address but leaves Latencies pointing at the
                // previous address's list.
                if (string.IsNullOrEmpty(value)) return;

                addresses.Add(value);

                if (!latenciesByIpAddress.TryGetValue(value, out var latencies))
                    latenciesByIpAddress[value] = latencies = new List<double>();

                // Switching back to an earlier address resumes its existing list, e.g. A, then B,
                // then A again continues A's samples.
                Latencies = latencies;
            }
        }

        /// <summary>
        ///     If the hop has multiple IP addresses
        /// </summary>
        public bool IsMultipleHops { get; set; }

        /// <summary>
        ///     If the IP address has changed
        /// </summary>
        public bool IpAddressChanged { get; set; }

        /// <summary>
        ///     If the hop is tne endpoint
        /// </summary>
        public bool IsEndpoint { get; set; }

        public int Ttl { get; set; }
        public DateTime TimeSent { get; set; }

        public DateTime? TimeReceived
        {
            get => timeReceived;

            // Each non-null assignment counts one ping and adds a latency sample; a receive 45 ms
            // after TimeSent yields 45.
            set
            {
                timeReceived = value;

                if (value == null) return;

                TotalPings++;
                Latency = value.Value.Subtract(TimeSent).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Unlike the TimeReceived setter, this does not count a ping and replaces the latest
        /// sample instead of appending one; a non-positive latency updates only the timestamp.
        /// </summary>
        public void ResetTimeReceived(DateTime timeReceived)
        {
            this.timeReceived = timeReceived;

            var latency = timeReceived.Subtract(TimeSent).TotalMilliseconds;
            if (latency <= 0) return;

            currentLatency = Math.Max(0, latency);

            lock (latenciesLock)
            {
                if (Latencies.Count == 0)
                    Latencies.Add((double)currentLatency);
                else
                    Latencies[Latencies.Count - 1] = (double)currentLatency;
            }
        }

        /// <summary>
        /// The receive time is derived from TimeSent plus the raw latency, while the stored sample
        /// is clamped to 0.
        /// </summary>
        public void ResetLatency(double latency)
        {
            timeReceived = TimeSent.AddMilliseconds(latency);
            currentLatency = Math.Max(0, latency);

            lock (latenciesLock)
            {
                if (Latencies.Count == 0)
                    Latencies.Add((double)currentLatency);
                else
                    Latencies[Latencies.Count - 1] = (double)currentLatency;
            }
        }

        public TraceStatus Status { get; set; }

        public ScanType ScanType { get; set; }

        public bool IsPortClosed { get; set; }

        public void SetPacket(Packet packet)
        {
            // IPv4 supplies both TTL and identification, and IPv6 supplies only the hop limit; any
            // other EtherType leaves Ttl unchanged.
            if (packet.Ethernet.EtherType == EthernetType.IpV4)
            {
                Ttl = packet.Ethernet.IpV4.Ttl;
                Identification = packet.Ethernet.IpV4.Identification;
            }

            if (packet.Ethernet.EtherType == EthernetType.IpV6)
                Ttl = packet.Ethernet.IpV6.HopLimit;

            Status = TraceStatus.Sent;
            TimeSent = packet.Timestamp;
            Packet = packet;
        }

        /// <summary>
        /// Returns true once the hop is final. The first call at or past 2000 ms marks it timed out
        /// and counts one ping and one timeout; later calls return early, so this is never counted
        /// twice.
        /// </summary>
        public bool UpdateTimeoutStatus()
        {
            if (Status == TraceStatus.TimedOut || Status == TraceStatus.Completed) return true;

            if (DateTime.Now.Subtract(TimeSent).TotalMilliseconds < packetProcessingTimeout) return false;

            Status = TraceStatus.TimedOut;

            TotalPings++;
            TotalTimeouts++;

            return true;
        }

        public bool IsTimeoutHop
        {
            get
            {
                lock (latenciesLock)
                {
                    // A hop counts as a timeout hop only if it timed out with no latency samples
                    // for its current address.
                    return Status == TraceStatus.TimedOut &&
                           Latencies.Count == 0;
                }
            }
        }

        /// <summary>
        /// For example, 1 timeout out of 4 pings gives 0.25; with zero pings the float division
        /// gives NaN.
        /// </summary>
        public double PacketLoss => (float)TotalTimeouts / TotalPings;
    }
}
