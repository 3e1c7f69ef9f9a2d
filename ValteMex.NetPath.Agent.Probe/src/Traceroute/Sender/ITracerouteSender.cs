/*
 * Sends traceroute probes through a device. One overload returns all hops found, another sends a
 * given number of packets and returns one hop, and CaptureResponsePacketAsync returns a response's
 * TCP layer given a TcpClient.
 */
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using PcapDotNet.Packets.Transport;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    public interface ITracerouteSender
    {
        Task<IList<HopInfo>> RunAsync(IPacketDeviceWrapper device, CancellationToken ct);
        Task<HopInfo> RunAsync(IPacketDeviceWrapper device, int numOfPackets, CancellationToken ct);
        Task<TcpLayer> CaptureResponsePacketAsync(IPacketDeviceWrapper device, TcpClient tcpClient, CancellationToken ct);
    }
}
