/*
 * Kinds of probe packet the builder can make: TCP SYN, FIN, ACK, RST, or an HTTP GET.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Packet
{
    public enum PacketType
    {
        TcpSync = 0,
        TcpFin,
        TcpAck,
        TcpReset,
        HttpGet
    }
}
