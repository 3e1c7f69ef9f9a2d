/*
 * Protocol a traceroute uses; zero means unknown.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public enum TracerouteType 
    {
        Unknown = 0,
        TcpTraceroute = 1,
        IcmpTraceroute = 2,
        UdpTraceroute = 3
    }
}
