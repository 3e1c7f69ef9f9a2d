/*
 * One recorded path whose hops the trace-route client looks up by TTL; it starts empty.
 */
using System.Collections.Generic;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public class NetworkResponderTrace
    {
        public NetworkResponderTrace()
        {
            Hops = new List<NetworkResponderHop>();
        }

        public IList<NetworkResponderHop> Hops { get; set; }
    }
}
