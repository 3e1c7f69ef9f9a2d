/*
 * Builds a responder data source with one trace for one endpoint. It checks that the client serves
 * that trace's hops only after connecting to that exact address and port.
 */
using System.Net;
using ValteMex.NetPath.Agent.Probe.NetworkResponder;
using Xunit;

namespace TraceNG.Tests.Probe
{
    public class NetworkResponderTests
    {
        [Fact]
        public void AConnectionToTheEndpointPicksATraceWhoseHopsItServes()
        {
            var trace = new NetworkResponderTrace();
            trace.Hops.Add(new NetworkResponderHop { Ttl = 1 });
            var dataSource = new NetworkResponderDataSource { EndPointAddress = IPAddress.Parse("203.0.113.10"), EndPointPort = 80 };
            dataSource.Traces.Add(trace);
            var client = new NetworkResponderTraceRouteClient(dataSource);

            // A different address gets no trace, and with none chosen GetHop returns null.
            Assert.Null(client.Connect(IPAddress.Parse("203.0.113.11"), 80));
            Assert.Null(client.GetHop(1));
            Assert.NotNull(client.Connect(IPAddress.Parse("203.0.113.10"), 80));
            Assert.Same(trace.Hops[0], client.GetHop(1));
        }
    }
}
