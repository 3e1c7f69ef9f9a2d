/*
 * Describes one traced path to a target: its route nodes through IRoute, plus start time, ports,
 * protocol, endpoint reachability, DNS outcome and the per-hop results in Hops. Identity fields
 * such as PathId, Target and the ports can be set, while the measured outcomes are read-only.
 */
using System;
using System.Collections.Generic;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public interface IPathResult : IRoute
    {
        DateTime UtcStartTime { get; }
        string EndpointIp { get; }
        string PathId { get; set; }
        string Target { get; set; }
        string Protocol { get; set; }
        int DestinationPort { get; set; }
        int SourcePort { get; set; }
        bool EndpointReached { get; }
        bool PortClosed { get; }
        PacketCounter EndpointPacketsAtFirstRound { get; set; }
        DnsResolutionStatus DnsResolutionStatus { get; }
        bool ConnectionBased { get; }
        List<IHopResult> Hops { get; }
    }
}
