/*
 * Returns a new, fixed TCP option list on each call: MSS 1460, window scale 8, SACK permitted and
 * a timestamp, with NOP padding.
 */
using PcapDotNet.Packets.Transport;

namespace ValteMex.FreeTools.TracerouteNG.Common.Initializer
{
    public static class TcpOptionsInitializer
    {
        public static TcpOptions Create()
        {
            return new TcpOptions(new TcpOptionMaximumSegmentSize(1460), TcpOption.Nop, new TcpOptionWindowScale(8),
                TcpOption.Nop, TcpOption.Nop, new TcpOptionSelectiveAcknowledgmentPermitted(), new TcpOptionTimestamp());
        }
    }
}
