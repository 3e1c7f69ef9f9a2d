// Stand-in for PcapDotNet (PcapDotNet.Core): an open device, handed on to SharpPcap over libpcap. It holds two
// libpcap handles on the interface, one to capture and one to send, because a packet socket does not see the
// frames it sent itself and the callers capture their own probes.
using System;
using System.Threading;
using PcapDotNet.Packets;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PcapDotNet.Core
{
    public enum PacketCommunicatorReceiveResult
    {
        Ok,
        Timeout,
        Eof
    }

    public sealed class PacketCommunicator : IDisposable
    {
        private readonly LibPcapLiveDevice capture;
        private readonly LibPcapLiveDevice sender;
        private readonly int snapshotLength;
        private readonly int readTimeout;
        private volatile bool breakLoop;

        internal PacketCommunicator(PcapInterface pcapInterface, int snapshotLength, int readTimeout)
        {
            this.snapshotLength = snapshotLength;
            this.readTimeout = readTimeout;
            capture = Open(pcapInterface, snapshotLength, readTimeout);
            sender = Open(pcapInterface, snapshotLength, readTimeout);
        }

        /// <summary>A BPF filter in libpcap's syntax for what is captured.</summary>
        public void SetFilter(string filter)
        {
            capture.Filter = filter;
        }

        /// <summary>The next captured frame, or Timeout when none came within the read timeout.</summary>
        public PacketCommunicatorReceiveResult ReceivePacket(out Packet packet)
        {
            packet = null;
            switch (capture.GetNextPacket(out var capturedPacket))
            {
                case GetPacketStatus.PacketRead:
                    var raw = capturedPacket.GetPacket();
                    packet = new Packet(raw.Data, raw.Timeval.Date.ToLocalTime(), (DataLinkKind)(int)raw.LinkLayerType);
                    return PacketCommunicatorReceiveResult.Ok;
                case GetPacketStatus.ReadTimeout:
                    Thread.Sleep(Math.Max(1, readTimeout));
                    return PacketCommunicatorReceiveResult.Timeout;
                case GetPacketStatus.NoRemainingPackets:
                    return PacketCommunicatorReceiveResult.Eof;
                default:
                    throw new InvalidOperationException("Failed reading from device " + capture.Name + ": " + capture.LastError);
            }
        }

        public void SendPacket(Packet packet)
        {
            sender.SendPacket(new ReadOnlySpan<byte>(packet.Buffer), null);
        }

        /// <summary>A pcap file that frames are written to.</summary>
        public PacketDumpFile OpenDump(string fileName) => new PacketDumpFile(fileName, snapshotLength);

        /// <summary>Hands the frames to the callback until count frames came (all when count is 0 or less) or Break.</summary>
        public void ReceivePackets(int count, Action<Packet> callback)
        {
            for (var received = 0; count <= 0 || received < count;)
            {
                if (breakLoop)
                {
                    breakLoop = false;
                    return;
                }

                if (ReceivePacket(out var packet) == PacketCommunicatorReceiveResult.Ok)
                {
                    callback(packet);
                    received++;
                }
            }
        }

        /// <summary>Ends a running ReceivePackets after its current read, or the next one to start.</summary>
        public void Break()
        {
            breakLoop = true;
        }

        public void Dispose()
        {
            capture.Dispose();
            sender.Dispose();
        }

        private static LibPcapLiveDevice Open(PcapInterface pcapInterface, int snapshotLength, int readTimeout)
        {
            var device = new LibPcapLiveDevice(pcapInterface);
            // Immediate mode hands each frame on as it comes (buffered, Linux holds frames back). Non-blocking,
            // because libpcap on Linux keeps waiting past the read timeout while no frame comes: ReceivePacket
            // waits out the timeout itself, so that a capture loop can see that it is told to stop.
            device.Open(new DeviceConfiguration { Snaplen = snapshotLength, ReadTimeout = readTimeout, Immediate = true });
            device.NonBlockingMode = true;
            return device;
        }
    }
}
