/*
 * A node or edge in a path, with an id, a hop status and an index.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal interface INetworkElement
    {
        string GetElementId();
        NetworkElementType GetNetworkElementType();
        HopStatus GetStatus();
        int GetIndexId();
    }
}
