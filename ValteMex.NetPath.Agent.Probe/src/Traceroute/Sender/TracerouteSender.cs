/*
 * Holds the state a traceroute run shares with its sender, and picks the sender type for the
 * probing mode.
 */
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using PcapDotNet.Packets;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    /// <summary>
    /// A sender sets Done when the endpoint has answered, as TcpAckSender does on a plain ACK.
    /// </summary>
    public class DataHolder
    {
        public bool Done { get; set; }
        public int OptRetryTimes { get; private set; }

        public DataHolder(int optRetryTimes)
        {
            OptRetryTimes = optRetryTimes;
        }
    }
    internal class TracerouteSenderFactory : ITracerouteSenderFactory
    {
        public ITracerouteSender CreateSender(bool isConnectionBasedProbing, ITracerouteJob job, DataHolder dh, int timeout,
            PacketSettings packetSettings, bool extractIcmpExtension = true)
        {
            // Connection-based probing uses TCP ACK probes; otherwise an HttpGetSender gets the
            // same arguments.
            if (isConnectionBasedProbing)
            {
                return new TcpAckSender(job, dh, timeout, packetSettings, extractIcmpExtension);
            }
            else
            {
                return new HttpGetSender(job, dh, timeout, packetSettings, extractIcmpExtension);
            }
        }

    }
}
