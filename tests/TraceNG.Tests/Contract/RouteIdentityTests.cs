using System;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Route;
using Xunit;

namespace TraceNG.Tests.Contract
{
    public class RouteIdentityTests
    {
        private static readonly Guid AgentA = Guid.Parse("0a000000-0000-0000-0000-00000000000a");
        private static readonly Guid AgentB = Guid.Parse("0b000000-0000-0000-0000-00000000000b");

        /// <summary>A route as the job engine reports it; "" is a hop that timed out.</summary>
        private static TracerouteResult Route(Guid agent, params string[] hopAddresses)
        {
            var route = new TracerouteResult { AgentId = agent };
            route.Hops.AddRange(hopAddresses.Select((ip, i) => (IHopResult)new HopResult { Ttl = i + 1, IpAddr = ip }));
            return route;
        }

        [Fact]
        public void RouteIdentityIsTheHopFootprintsWithZerosDoubledAndALoneZeroPerTimeout()
        {
            var identity = RouteIdentityProvider.Instance.Get(Route(AgentA, "203.0.113.1", "", "203.0.113.10"));

            Assert.Equal(new byte[] { 2, 203, 0, 0, 113, 1, 0, 2, 203, 0, 0, 113, 10 }, identity);
            Assert.Equal(identity, RouteIdentityProvider.Instance.Get(Route(AgentB, "203.0.113.1", "", "203.0.113.10")));
        }

        [Fact]
        public void NodeIdentityOfAPublicHopIsItsOwnButPrivateAndTimeoutHopsAnchorOnWhatPrecedesThem()
        {
            var provider = RouteIdentityProvider.Instance;

            // A public hop is the same node whatever agent or route it is seen from.
            Assert.Equal(provider.Get(Route(AgentA, "203.0.113.1", "203.0.113.10"), 1),
                         provider.Get(Route(AgentB, "198.51.100.1", "203.0.113.10"), 1));
            // A private first hop anchors on the agent: two agents' 192.168.1.1 are two nodes.
            Assert.NotEqual(provider.Get(Route(AgentA, "192.168.1.1", "203.0.113.10"), 0),
                            provider.Get(Route(AgentB, "192.168.1.1", "203.0.113.10"), 0));
            // A private hop anchors on the nearest public hop before it, skipping private ones.
            Assert.Equal(provider.Get(Route(AgentA, "203.0.113.1", "10.0.0.1", "192.168.1.1"), 2),
                         provider.Get(Route(AgentA, "203.0.113.1", "10.9.9.9", "192.168.1.1"), 2));
            Assert.NotEqual(provider.Get(Route(AgentA, "203.0.113.1", "10.0.0.1", "192.168.1.1"), 2),
                            provider.Get(Route(AgentA, "198.51.100.1", "10.0.0.1", "192.168.1.1"), 2));
            // A timeout depends on the hops around it and on how many timeouts precede it.
            var timeout = provider.Get(Route(AgentA, "203.0.113.1", "", "203.0.113.5", "203.0.113.10"), 1);
            Assert.NotEqual(timeout, provider.Get(Route(AgentA, "198.51.100.1", "", "203.0.113.5", "203.0.113.10"), 1));
            Assert.NotEqual(timeout, provider.Get(Route(AgentA, "203.0.113.1", "", "203.0.113.6", "203.0.113.10"), 1));
            Assert.NotEqual(timeout, provider.Get(Route(AgentA, "203.0.113.1", "", "", "203.0.113.5", "203.0.113.10"), 2));
            // That holds for the hop after it when it is the last one, the destination.
            Assert.NotEqual(provider.Get(Route(AgentA, "203.0.113.1", "", "203.0.113.10"), 1),
                            provider.Get(Route(AgentA, "203.0.113.1", "", "203.0.113.11"), 1));
        }
    }
}
