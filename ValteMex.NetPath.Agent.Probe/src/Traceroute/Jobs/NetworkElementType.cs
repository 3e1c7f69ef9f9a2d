/*
 * Whether a network element is a node or an edge between nodes.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public enum NetworkElementType
    {
        Node = 0,
        Edge
    }
}
