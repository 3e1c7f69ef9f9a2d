/*
 * Creates a sender for a job, choosing connection-based probing or not, with a timeout, packet
 * settings and ICMP extension extraction that is on by default.
 */
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    public interface ITracerouteSenderFactory
    {
        ITracerouteSender CreateSender(bool isConnectionBasedProbing, ITracerouteJob job, DataHolder dh, int timeout, PacketSettings packetSettings, bool extractIcmpExtension = true);        
    }
}
