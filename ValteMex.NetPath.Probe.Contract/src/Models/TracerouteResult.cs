/*
 * Serializable result of one traceroute run toward a target: agent, start time, endpoint address,
 * protocol and ports, reachability flags, DNS status, first-round endpoint packet counts and the
 * ordered list of hops. Through its explicit IRoute implementation the hop list also serves as a
 * route, where each index is a node. A blank hop address in that view means a node that did not
 * answer, and this is the view RouteIdentityProvider consumes. The copy constructor turns any
 * IPathResult into this concrete, serializable type.
 */
using ValteMex.NetPath.Probe.Contract.Results;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    [Serializable]
    [DataContract(Name = "TracerouteResult", Namespace = "http://www.netpath.example/netpath")]
    [KnownType(typeof(HopResult))]
    public class TracerouteResult : IPathResult, IRoute
    {
        [DataMember(Name = "AgentId", Order = 10, EmitDefaultValue = true)]
        public Guid AgentId { get; set; }

        [DataMember(Name = "EndpointIp", Order = 25, EmitDefaultValue = true)]
        public string EndpointIp { get; set; }

        [DataMember(Name = "StartTime", Order = 30)]
        public DateTime UtcStartTime { get; set; }

        [DataMember(Name = "Target", Order = 40, EmitDefaultValue = true)]
        public string Target { get; set; }

        [DataMember(Name = "Protocol", Order = 45, EmitDefaultValue = true)]
        public string Protocol { get; set; }

        [DataMember(Name = "DstPort", Order = 50, EmitDefaultValue = true)]
        public int DestinationPort { get; set; }

        [DataMember(Name = "SrcPort", Order = 55, EmitDefaultValue = true)]
        public int SourcePort { get; set; }

        [DataMember(Name = "EptReached", Order = 60, EmitDefaultValue = true)]
        public bool EndpointReached { get; set; }

        [DataMember(Name = "PortClosed", Order = 70, EmitDefaultValue = true)]
        public bool PortClosed { get; set; }

        [DataMember(Name = "DnsStatus", Order = 80, EmitDefaultValue = true)]
        public DnsResolutionStatus DnsResolutionStatus { get; set; }

        [DataMember(Name = "ConnectionBased", Order = 90, EmitDefaultValue = true)]
        public bool ConnectionBased { get; set; }

        [DataMember(Name = "EptPkts", Order = 110, EmitDefaultValue = true)]
        public PacketCounter EndpointPacketsAtFirstRound { get; set; }

        [DataMember(Name = "PathId", Order = 130, EmitDefaultValue = true)]
        public string PathId { get; set; }

        /// <summary>
        /// The KnownType attribute on the class lets the data-contract serializer handle HopResult
        /// instances stored in this interface-typed list.
        /// </summary>
        [DataMember(Name = "Hops", Order = 140)]
        public List<IHopResult> Hops { get; set; }

        public TracerouteResult()
        {
            Hops = new List<IHopResult>();
        }

        public TracerouteResult(IPathResult original)
            :this()
        {
            if (original == null)
                return;

            AgentId = original.AgentId;
            UtcStartTime = original.UtcStartTime;
            EndpointIp = original.EndpointIp;

            EndpointReached = original.EndpointReached;
            PortClosed = original.PortClosed;
            DnsResolutionStatus = original.DnsResolutionStatus;
            ConnectionBased = original.ConnectionBased;

            // Hop objects are shared with the original rather than cloned; only the list itself is
            // new.
            Hops.AddRange(original.Hops);

            // The packet counter is copied into a new instance, and a null source counter yields
            // one with zero counts.
            EndpointPacketsAtFirstRound = new PacketCounter(original.EndpointPacketsAtFirstRound);
            PathId = original.PathId;
            Target = original.Target;
            Protocol = original.Protocol;
            DestinationPort = original.DestinationPort;
            SourcePort = original.SourcePort;
        }

        public override string ToString()
        {
            if (Hops == null || Hops.Count == 0)
                return string.Empty;

            // Hops without an address print as Timeout, giving text like a -> Timeout -> b, and an
            // empty route prints as an empty string.
            return string.Join(" -> ", Hops.Select(x => x.IpAddr ?? "Timeout"));
        }

        int IRoute.Length => Hops.Count;
        IPAddress IRoute.GetNodeIpAddress(int nodeIndex)
        {
            var ip = Hops[nodeIndex].IpAddr;
            // Blank or missing addresses map to null, which route code reads as a timeout. A
            // non-empty invalid string makes IPAddress.Parse throw, and an index outside the list
            // throws ArgumentOutOfRangeException.
            return !string.IsNullOrWhiteSpace(ip) ? IPAddress.Parse(ip) : null;
        }
    }
}
