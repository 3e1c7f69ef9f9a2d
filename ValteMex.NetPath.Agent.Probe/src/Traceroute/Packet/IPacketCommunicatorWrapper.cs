/*
 * Wraps one opened capture device: set a filter, receive one packet with a result code or a count
 * of packets through a callback, send, open a dump file, and Break a receive loop; it is
 * disposable.
 */
using System;
using PcapDotNet.Core;
using PcapDotNet.Packets;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    public interface IPacketCommunicatorWrapper : IDisposable
    {
        void SetFilter(string filterValue);
        PacketCommunicatorReceiveResult ReceivePacket(out PcapDotNet.Packets.Packet packet);
        void SendPacket(PcapDotNet.Packets.Packet packet);
        PacketDumpFile OpenDump(string fullFilePath);
        void ReceivePackets(int count, Action<PcapDotNet.Packets.Packet> callback);
        void Break();
    }
}
