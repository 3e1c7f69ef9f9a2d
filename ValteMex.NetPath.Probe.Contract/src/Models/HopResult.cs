/*
 * Data-contract record of one traceroute hop: round-trip times, sent and lost probe counts, TTL,
 * host name, address and MPLS label, plus two derived loss percentages. The Name and Order values
 * in the DataMember attributes set the wire element names and their sequence. Renaming a property
 * therefore leaves the serialized form unchanged, while editing those attribute values changes it.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    [Serializable]
    [DataContract(Name = "HopResult", Namespace = "http://www.netpath.example/netpath")]
    [DebuggerDisplay("ResponseTime {ResponseTime,nq}, RawResponseTime {RawResponseTime,nq}")]
    public class HopResult : IHopResult
    {
        #region IHopResult

        [DataMember(Name = "Rtt", Order = 10, EmitDefaultValue = true)]
        public long? ResponseTime { get; set; }

        [DataMember(Name = "RawRtt", Order = 20, EmitDefaultValue = true)]
        public long? RawResponseTime { get; set; }

        [DataMember(Name = "SentPackets", Order = 30, EmitDefaultValue = true)]
        public int SentPackets { get; set; }

        [DataMember(Name = "LostPackets", Order = 31, EmitDefaultValue = true)]
        public int LostPackets { get; set; }

        [DataMember(Name = "Ttl", Order = 40, EmitDefaultValue = true)]
        public int Ttl { get; set; }

        [DataMember(Name = "Fqdn", Order = 50, EmitDefaultValue = true)]
        public string Fqdn { get; set; }

        [DataMember(Name = "IpAddr", Order = 60, EmitDefaultValue = true)]
        public string IpAddr { get; set; }

        [DataMember(Name = "Mpls", Order = 70, EmitDefaultValue = true)]
        public string MplsLabel { get; set; }

        [DataMember(Name = "SmoothedLostPkts", Order = 80, EmitDefaultValue = true)]
        public float SmoothedLostPackets { get; set; }

        /// <summary>
        /// Neither percentage is serialized. Both divide by SentPackets and return 0 when none were
        /// sent, so 10 sent with SmoothedLostPackets 2.5 gives 25, and 0 sent gives 0 rather than
        /// infinity or NaN.
        /// </summary>
        public float SmoothedPacketLoss => (SentPackets > 0) ? 100f * SmoothedLostPackets / SentPackets : 0f;
        public float PacketLoss => (SentPackets > 0) ? 100f * LostPackets / SentPackets : 0f;

        #endregion
    }
}
