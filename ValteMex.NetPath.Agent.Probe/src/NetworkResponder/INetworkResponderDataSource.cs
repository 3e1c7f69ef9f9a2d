/*
 * Supplies the one endpoint that a simulated responder answers for, plus the recorded traces, one
 * of which is picked at random for each connection.
 */
using System.Collections.Generic;
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public interface INetworkResponderDataSource
    {
        IPAddress EndPointAddress { get; set; }
        ushort EndPointPort { get; set; }
        IList<NetworkResponderTrace> Traces { get; set; }

        NetworkResponderTrace RandomSelectTrace();
    }
}
