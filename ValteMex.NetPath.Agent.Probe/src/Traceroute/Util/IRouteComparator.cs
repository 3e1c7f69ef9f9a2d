/*
 * Tries to merge several routes into one, reporting success, and finds the lowest endpoint TTL
 * among the routes.
 */
using System.Collections.Generic;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal interface IRouteComparator
    {
        bool TryConsolidateRoutes(IEnumerable<TraceRoutePath> routes, out TraceRoutePath consolidatedRoute);
        int GetMinEndPointTtl(IEnumerable<TraceRoutePath> routes);
    }
}
