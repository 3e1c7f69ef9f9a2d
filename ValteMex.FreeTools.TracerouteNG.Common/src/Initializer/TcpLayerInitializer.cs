/*
 * Builds the TCP header for a trace probe. Before a connection is established, it makes a SYN with
 * a random source port and sequence number and a zero acknowledgment. Once the connection is
 * established, it sends an ACK that reuses the client's port, sequence and acknowledgment numbers.
 * The window is fixed at 16384, and the options come from TcpOptionsInitializer.
 */
using PcapDotNet.Packets.Transport;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteClients;
using ValteMex.NetPath.Client.Utility.Extensions;

namespace ValteMex.FreeTools.TracerouteNG.Common.Initializer
{
    public static class TcpLayerInitializer
    {
        public static TcpLayer Create(TcpTraceClient tcpTraceClient)
        {
            return new TcpLayer
            {
                DestinationPort = tcpTraceClient.DestinationPort,
                SourcePort = tcpTraceClient.ConnectionEstablished ? tcpTraceClient.SourcePort : tcpTraceClient.GetRandomPort(),
                ControlBits = tcpTraceClient.ConnectionEstablished ? TcpControlBits.Acknowledgment : TcpControlBits.Synchronize,
                SequenceNumber = tcpTraceClient.ConnectionEstablished ? tcpTraceClient.SequenceNumber : RandomHelper.GetRandomNumber(),
                AcknowledgmentNumber = tcpTraceClient.ConnectionEstablished ? tcpTraceClient.AcknowledgementNumber : 0u,
                Window = 16384,
                Options = TcpOptionsInitializer.Create()
            };
        }
    }
}
