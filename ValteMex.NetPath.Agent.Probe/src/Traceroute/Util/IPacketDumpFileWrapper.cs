/*
 * Writes packets to a dump file, with a settable position and flushing on demand; it is
 * disposable.
 */
using PcapDotNet.Packets;
using System;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal interface IPacketDumpFileWrapper : IDisposable
    {
        int Position { get; set; }

        void Dump(PcapDotNet.Packets.Packet packet);
        void Flush();
    }
}
