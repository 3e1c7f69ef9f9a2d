/*
 * Tracks packets sent to and lost at a target endpoint, exposes the resulting loss figure, and
 * offers a reset for that loss.
 */
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public interface IEndpointMetrics
    {
        IPAddress TargetIp { get; }
        int TargetPort { get; }
        int EndpointSentPackets { get; set; }
        int EndPointLostPackets { get; set; } 

        float EndpointPacketLoss { get; }
        void ResetEndPointPacketLoss();
    }
}
