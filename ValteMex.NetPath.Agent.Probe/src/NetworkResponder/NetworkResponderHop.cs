/*
 * Base hop, identified only by the TTL at which it appears.
 */
namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public class NetworkResponderHop
    {
        public NetworkResponderHop() { }

        public int Ttl { get; set; }
    }
}
