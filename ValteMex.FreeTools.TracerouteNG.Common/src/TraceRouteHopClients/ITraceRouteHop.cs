using System;
using System.Collections.Generic;
using PcapDotNet.Packets;
using ValteMex.NetPath.Client.Utility.Enum;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients
{
    /// <summary>
    /// One hop at a given ttl, with its latency samples, loss and timeout state.
    /// </summary>
    public interface ITraceRouteHop
    {
        Packet Packet { get; set; }
        int TimeOut { get; }
        int Ttl { get; set; }
        String IpAddress { get; set; }
        TraceStatus Status { get; set; }
        ScanType ScanType { get; set; }

        /// <summary>
        /// Latency can be null, for example before any reply arrives; Latencies holds the samples.
        /// </summary>
        IList<Double> Latencies { get; }
        double? Latency { get; set; }
        /// <summary>
        /// Read-only, so it comes from TotalPings and TotalTimeouts rather than being set.
        /// </summary>
        Double PacketLoss { get; }
        double? LatencySmoothed { get; set; }
        Double AvgLatencySmoothed { get; set; }
        int TotalPings { get; set; }
        int TotalTimeouts { get; set; }
        DateTime TimeSent { get; set; }
        /// <summary>
        /// Null while no reply has been received for the probe sent at TimeSent.
        /// </summary>
        DateTime? TimeReceived { get; set; }
        Boolean DestinationReached { get; set; }
        Boolean IsPortClosed { get; set; }
        /// <summary>
        /// Read-only; it is refreshed through UpdateTimeoutStatus, which checks against TimeOut.
        /// </summary>
        bool IsTimeoutHop { get; }
        bool IsMultipleHops { get; set; }
        bool IpAddressChanged { get; set; }
        bool IsEndpoint { get; set; }

        /// <summary>
        /// reset the received time when recalculation is required.
        /// </summary>
        void ResetTimeReceived(DateTime timeReceived);

        /// <summary>
        /// reset the latency to a new value when recalculation is required.
        /// </summary>
        void ResetLatency(double latency);

        /// <summary>
        /// reset the packet.
        /// </summary>
        /// <param name="packet">captured packet</param>
        void SetPacket(Packet packet);

        /// <summary>
        /// Update the timeout status, which is determined by TimeOut.
        /// </summary>
        /// <returns>A flag to determine if time out happens or not. True - happens, False - not happen.</returns>
        bool UpdateTimeoutStatus();
    }
}
