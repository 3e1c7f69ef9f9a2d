/*
 * Opens a capture device asynchronously with a snapshot length and read timeout, and returns a
 * communicator wrapper.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    public interface IPacketDeviceWrapper
    {
        Task<IPacketCommunicatorWrapper> OpenAsync(int pcapSnapLen, int readTimeout, CancellationToken cancellationToken);
    }
}
