/*
 * Wraps a PcapDotNet PacketDumpFile behind IPacketDumpFileWrapper, forwarding dump and flush calls
 * to it.
 */
using System;
using PcapDotNet.Core;
using PcapDotNet.Packets;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    using Packet = PcapDotNet.Packets.Packet;

    internal class PacketDumpFileWrapper : IPacketDumpFileWrapper, IDisposable
    {
        private PacketDumpFile packetDumpFile;

        public PacketDumpFileWrapper(PacketDumpFile packetDumpFile)
        {
            this.packetDumpFile = packetDumpFile;
        }

        /// <summary>
        /// Disposing the wrapper disposes the wrapped dump file, so the wrapper owns it.
        /// </summary>
        public void Dispose()
        {
            this.packetDumpFile.Dispose();
        }

        /// <summary>
        /// Only stored; nothing here reads or advances it.
        /// </summary>
        public int Position { get; set; }

        public void Dump(Packet packet)
        {
            this.packetDumpFile.Dump(packet);
        }

        public void Flush()
        {
            this.packetDumpFile.Flush();
        }
    }
}
