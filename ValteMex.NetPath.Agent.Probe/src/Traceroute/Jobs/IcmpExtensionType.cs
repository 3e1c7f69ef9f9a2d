/*
 * Kind of ICMP extension seen on a reply: MPLS, interface, or none.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public enum IcmpExtensionType
    {
        MPLS = 0,
        Interface = 1,
        None = 2
    }
}
