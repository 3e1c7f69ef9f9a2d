/*
 * Describes the measurements for one hop: TTL, responder address and name, MPLS label, response
 * times, and sent, lost and smoothed loss counts. Only SmoothedLostPackets can be written.
 */
namespace ValteMex.NetPath.Probe.Contract.Models
{
    public interface IHopResult
    {
        long? ResponseTime { get; }
        long? RawResponseTime { get; }
        int SentPackets { get;}
        float SmoothedLostPackets { get; set; }
        int LostPackets { get; }
        float PacketLoss { get; }
        float SmoothedPacketLoss { get; }
        int Ttl { get; }
        string Fqdn { get; }
        string IpAddr { get; }
        string MplsLabel { get; }
    }
}
