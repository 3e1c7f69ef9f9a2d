/*
 * Wraps a pcap device and the communicator it opens, so that pcap calls can be serialized through
 * one static mutex, depending on settings. Opening goes through Synchronized, which takes the
 * mutex when SynchronizePCapCalls is on. Single-packet receives go through it only when
 * UseMutexAtReceivePackets is also on. All other communicator calls are passed straight through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Shared.Util;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    /// <summary>
    /// Opens a capture device. With SynchronizePCapCalls set, opening (and, with
    /// UseMutexAtReceivePackets, each receive) waits for one process-wide mutex, at most
    /// MutexWaitInMilliseconds, else MutexException.
    /// </summary>
    public class PacketDeviceWrapper : IPacketDeviceWrapper
    {
        /// <summary>
        /// Static, so every wrapper in the process contends for the same lock. A Mutex must be
        /// released by the thread that acquired it; that holds here because each call runs
        /// synchronously between the wait and the release.
        /// </summary>
        private static readonly Mutex PcapMutex = new Mutex();

        private readonly PacketDevice device;

        public PacketDeviceWrapper(PacketDevice device)
        {
            this.device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// Opens at once; the task is complete when it is returned, so a caller that awaits it
        /// goes on in the same thread.
        /// </summary>
        public Task<IPacketCommunicatorWrapper> OpenAsync(int pcapSnapLen, int readTimeout, CancellationToken cancellationToken)
        {
            // Cancellation is checked only before opening; once the open starts, the token is not
            // observed.
            cancellationToken.ThrowIfCancellationRequested();
            IPacketCommunicatorWrapper communicator = new PacketCommunicatorWrapper(Synchronized(() => device.Open(pcapSnapLen, readTimeout)));
            return Task.FromResult(communicator);
        }

        internal static T Synchronized<T>(Func<T> pcapCall)
        {
            if (!Settings.Instance.SynchronizePCapCalls)
            {
                return pcapCall();
            }

            // Waits at most MutexWaitInMilliseconds; on timeout the pcap call never runs and
            // MutexException reaches the caller.
            if (!PcapMutex.WaitOne(Settings.Instance.MutexWaitInMilliseconds))
            {
                throw new MutexException($"The pcap mutex was not free within {Settings.Instance.MutexWaitInMilliseconds} ms");
            }

            try
            {
                return pcapCall();
            }
            finally
            {
                // Released in finally, so a pcap call that throws does not leave the mutex held.
                PcapMutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// An open device; replaceable in tests through IPacketCommunicatorWrapper.
    /// </summary>
    public class PacketCommunicatorWrapper : IPacketCommunicatorWrapper
    {
        private readonly PacketCommunicator communicator;

        internal PacketCommunicatorWrapper(PacketCommunicator communicator)
        {
            this.communicator = communicator;
        }

        public void SetFilter(string filterValue)
        {
            communicator.SetFilter(filterValue);
        }

        public PacketCommunicatorReceiveResult ReceivePacket(out PcapDotNet.Packets.Packet packet)
        {
            if (!Settings.Instance.UseMutexAtReceivePackets)
            {
                return communicator.ReceivePacket(out packet);
            }

            // A lambda cannot capture an out parameter, so the packet goes through a local and is
            // copied out after the call.
            PcapDotNet.Packets.Packet received = null;
            var result = PacketDeviceWrapper.Synchronized(() => communicator.ReceivePacket(out received));
            packet = received;
            return result;
        }

        public void SendPacket(PcapDotNet.Packets.Packet packet)
        {
            communicator.SendPacket(packet);
        }

        public PacketDumpFile OpenDump(string fullFilePath)
        {
            return communicator.OpenDump(fullFilePath);
        }

        /// <summary>
        /// Batch receive, send and the other calls from here on do not take the mutex.
        /// </summary>
        public void ReceivePackets(int count, Action<PcapDotNet.Packets.Packet> callback)
        {
            communicator.ReceivePackets(count, callback);
        }

        public void Break()
        {
            communicator.Break();
        }

        public void Dispose()
        {
            communicator.Dispose();
        }
    }
}
