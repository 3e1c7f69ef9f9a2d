/*
 * Builds byte-array identities for single route nodes and for whole routes, with one shared
 * instance serving all callers. A node's identity starts with a tag byte: 0 for a public address,
 * 1 for an address IsPrivate reports, and 3 for a node without an address. The tag 4 marks the
 * agent as the source. Private and silent nodes are identified relative to neighbouring responsive
 * nodes through recursive calls, and each nested part has its tag byte doubled before
 * concatenation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Shared.IpAddress;

namespace ValteMex.NetPath.Probe.Contract.Route
{
    using static Extensions;

    public sealed class RouteIdentityProvider
    {
        public static readonly RouteIdentityProvider Instance = new RouteIdentityProvider();

        private RouteIdentityProvider() { }

        public byte[] Get(IRoute route, int nodeIndex)
        {
            if (route == null) throw new ArgumentNullException("route");

            IEnumerable<byte> bytes;
            var ip = route.GetNodeIpAddress(nodeIndex);

            if (ip == null) // Timeout
            {
                // find preceding responsive node (the source if there is none)
                var prec = nodeIndex;
                while (prec-- > 0) if (route.GetNodeIpAddress(prec) != null) break;
                // The loop leaves prec at -1 when no earlier node answered. In that case the
                // agent's GUID bytes, tagged 4, take the preceding node's place.
                var preceding = prec >= 0 ? Get(route, prec) : route.AgentId.ToByteArray().Escape(4).Prepend(4);

                // find succeeding responsive node (if there is none, exclude any succedding info)
                var succ = nodeIndex;
                while (++succ < route.Length) if (route.GetNodeIpAddress(succ) != null) break;
                var succeeding = succ < route.Length ? Get(route, succ) : Enumerable.Empty<byte>();

                // The timeout identity is tag 3, the escaped preceding identity, tag 3, the
                // escaped succeeding identity, tag 3, and then one 5 for each silent node in
                // between. For example, with node 0 answering and nodes 1 and 2 silent, node 2
                // gets a single 5.
                bytes = preceding
                    .Escape(3)
                    .Concat(succeeding.Escape(3).Prepend(3))
                    .Concat(Enumerable.Repeat((byte)5, nodeIndex - prec - 1).Prepend(3))
                    .Prepend(3);
            }
            else if (ip.IsPrivate()) // Local node
            {
                // find preceding responsive non-local node (the source if there is none)
                var prec = nodeIndex;
                while (prec-- > 0)
                {
                    var addr = route.GetNodeIpAddress(prec);
                    if (addr != null && !addr.IsPrivate())
                        break;
                }
                // Timeouts and other private nodes are skipped, so a private node is anchored to
                // the nearest earlier public node or else to the agent.
                var preceding = prec >= 0 ? Get(route, prec) : route.AgentId.ToByteArray().Escape(4).Prepend(4);

                bytes = preceding
                    .Escape(1)
                    .Concat(ip.GetFootprint().Escape(1).Prepend(1))
                    .Prepend(1);
            }
            else // Regular public IP node
            {
                // Public nodes depend only on their own address, which ends the recursion started
                // by the other two branches.
                bytes = ip.GetFootprint().Escape(0).Prepend(0);
            }

            return bytes.ToArray();
        }

        public byte[] Get(IRoute route)
        {
            if (route == null) throw new ArgumentNullException("route");

            IEnumerable<byte> bytes = Enumerable.Empty<byte>();

            // The whole-route identity is a flat sequence in which each silent node adds a single
            // 0 and each answering node adds its footprint with any 0 bytes doubled.
            for (int index = 0, length = route.Length; index < length; ++index)
            {
                var ip = route.GetNodeIpAddress(index);
                if (ip == null)
                    bytes = bytes.Append(0);
                else
                    bytes = bytes.Concat(ip.GetFootprint().Escape(0));
            }

            return bytes.ToArray();
        }
    }
}
