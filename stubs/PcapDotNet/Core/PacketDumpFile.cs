// Stand-in for PcapDotNet (PcapDotNet.Core): a pcap capture file; hands on to nothing, own code: SharpPcap's file writer
// cannot flush, so the file is written here in the plain pcap format (microsecond timestamps, Ethernet link type).
using System;
using System.IO;
using PcapDotNet.Packets;

namespace PcapDotNet.Core
{
    public sealed class PacketDumpFile : IDisposable
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly BinaryWriter writer;

        internal PacketDumpFile(string fileName, int snapshotLength)
        {
            writer = new BinaryWriter(File.Create(fileName));
            writer.Write(0xA1B2C3D4u);
            writer.Write((ushort)2);
            writer.Write((ushort)4);
            writer.Write(0);
            writer.Write(0u);
            writer.Write((uint)snapshotLength);
            writer.Write((uint)DataLinkKind.Ethernet);
        }

        public void Dump(Packet packet)
        {
            var ticks = (packet.Timestamp.ToUniversalTime() - Epoch).Ticks;
            writer.Write((uint)(ticks / TimeSpan.TicksPerSecond));
            writer.Write((uint)(ticks % TimeSpan.TicksPerSecond / 10));
            writer.Write((uint)packet.Buffer.Length);
            writer.Write((uint)packet.Buffer.Length);
            writer.Write(packet.Buffer);
        }

        public void Flush()
        {
            writer.Flush();
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
