using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Shared;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.NetPath.Shared.Extensions;
using ValteMex.Orion.NetPath.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ErrorCodes = ValteMex.NetPath.Shared.ErrorCodes;
using Settings = ValteMex.NetPath.Probe.Contract.Models.Settings;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal class RouteComparator : IRouteComparator
    {
        
        #region Class private members


        private static readonly Log Logger = new Log();

        /// <summary>
        /// This is built once from the MeasurementAvailable attribute on each HopStatus value.
        /// Every enum member is assumed to carry that attribute, because GetAttribute's result is
        /// used directly.
        /// </summary>
        private static readonly HashSet<HopStatus> MeasurementAvailableStatuses =
            new HashSet<HopStatus>(
                Enum.GetValues(typeof(HopStatus)).Cast<HopStatus>().Where(
                    h => h.GetAttribute<MeasurementAvailableAttribute>().MeasurementAvailable));
        
        #endregion

        /// <summary>
        /// The value is read once from Settings at type initialisation. Later changes to Settings
        /// do not reach it unless the internal setter is used.
        /// </summary>
        public static bool IgnoreDifferenceOnTimeoutHops { get; internal set; } =
            Settings.Instance.IgnoreTimeoutHops;

        public static readonly RouteComparator Instance = new RouteComparator();

        private RouteComparator()
        {
        }

        /// <summary>
        /// A path consists of sequence of hop infos ordered by TTL.
        /// This method returns the hop info at the given index in the given path.
        /// </summary>
        /// <param name="hopIndex">The given hop index.</param>
        /// <param name="path">The given path</param>
        /// <returns>
        /// The hop info at the given index in the given path.
        /// If there is no hop info at the given index, return <c>null</c>.
        /// </returns>
        private HopInfo GetPathHopForTtl(int hopIndex,
                                         TraceRoutePath path)
        {
            // An out-of-range index gives null rather than throwing, so callers can walk past the
            // end of a shorter path.
            if (hopIndex < 0 || hopIndex >= path.Nodes.Count)
                return null;

            return path.Nodes[hopIndex].HopInfo;
        }

        /// <summary>
        /// A path consists of sequence of hop infos ordered by TTL.
        /// This method returns a hop infos in route paths.
        /// </summary>
        /// <param name="currTtl">The given TTL.</param>
        /// <param name="minEndpointTtl">The min endpoint TTL of the paths.</param>
        /// <param name="traceRoutePaths">A list of the source paths that the current TTL hop are retrieved from.</param>
        /// <param name="pathCurrTtlIndexArray">The index of the current node in each path.</param>
        /// <returns>
        /// A hop infos with given TTL in the given path.
        /// If a hop for the given TTL is missing in a path, return <c>null</c>.
        /// </returns>
        private IList<HopInfo> GetPathHopForTtl(int currTtl, int minEndpointTtl, IList<TraceRoutePath> traceRoutePaths, ref int[] pathCurrTtlIndexArray)
        {
            var pathHops = new HopInfo[traceRoutePaths.Count];

            for (var i = 0; i < traceRoutePaths.Count; i++)
            {
                var path = traceRoutePaths[i];
                HopInfo pathHop;
                // Below the endpoint TTL, each path gives at most one hop per TTL. At or above it,
                // every remaining hop up to the first destination hop is gathered and merged, so
                // trailing replies collapse into one endpoint hop.
                if (currTtl < minEndpointTtl)
                {
                    pathHop = GetPathHopForTtl(pathCurrTtlIndexArray[i], path);
                    if (pathHop != null && pathHop.Ttl != currTtl)
                    {
                        // A hop with a TTL below the current one means this path skipped or
                        // repeated an earlier TTL, so the whole TTL set cannot be aligned and the
                        // caller gets null.
                        if (pathHop.Ttl < currTtl)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("Hop for TTL: {0} is missing in path {1}", currTtl, path);
                            return null;
                        }

                        // A hop with a higher TTL is a gap in this path. The index is not
                        // advanced, so the same hop is tried again at the next TTL, and this path
                        // counts as a missing, timed-out hop for now.
                        pathHop = null;// set to null if no hop is found at currTtl
                    }
                    else
                    {
                        // The index advances both when the hop matches and when the path has run
                        // out (null), which keeps each path's cursor one past its consumed node.
                        pathCurrTtlIndexArray[i]++;
                    }
                }
                else
                {
                    var hopsAtCurrTtl = new List<HopInfo>();

                    while (pathCurrTtlIndexArray[i] < path.Nodes.Count)
                    {
                        pathHop = GetPathHopForTtl(pathCurrTtlIndexArray[i], path);
                        pathCurrTtlIndexArray[i]++;

                        if (pathHop == null) continue;

                        if (pathHop.Ttl < currTtl)
                        {
                            return null;
                        }

                        hopsAtCurrTtl.Add(pathHop);

                        if (pathHop.DestinationReached)
                            break;
                    }

                    if (hopsAtCurrTtl.Count == 0)// no hop at currTtl
                    {
                        pathHop = null;
                    }
                    else if (hopsAtCurrTtl.Count == 1)
                    {
                        pathHop = hopsAtCurrTtl[0];
                    }
                    else // multiple hops has the same currTtl
                    {
                        // Several hops at or beyond the endpoint are merged with an IP check but
                        // no TTL check. Differing IPs give null here, which then counts as a
                        // missing hop.
                        pathHop = ConsolidateHops(hopsAtCurrTtl, false, true);
                    }
                }

                if (pathHop != null)
                    pathHops[i] = pathHop;
            }

            // Each position matches its path's index in traceRoutePaths. A null entry marks a
            // missing hop, not a failure; failure is returned as null for the whole list.
            return new List<HopInfo>(pathHops);
        }

        /// <summary>
        /// Get the TTL of the first completed endpoint hop got the most cases in the given path list.
        /// </summary>
        /// <param name="traceRoutePaths"></param>
        /// <returns>The TTL of the first completed endpoint hop got the most cases in the given path list.(The TTL of fisrt hop which destinationReached is true)</returns>
        public int GetMinEndPointTtl(IEnumerable<TraceRoutePath> traceRoutePaths)
        {
            GetMinEndPointTtl(traceRoutePaths.ToList(), out int minEndpointTtl);
            return minEndpointTtl;
        }

        /// <summary>
        /// Get the TTL of the first completed endpoint hop got the most cases in the given path list.
        /// </summary>
        /// <param name="traceRoutePaths"></param>
        /// <param name="minEndpointTtl">OUT: The TTL of the first completed endpoint hop got the most cases in the given path list.</param>
        /// <returns><c>true</c> if all paths reach a same endpoint.</returns>
        private bool GetMinEndPointTtl(IList<TraceRoutePath> traceRoutePaths,
            out int minEndpointTtl)
        {
            bool allPathsComplete = true;

            // A path with no destination-reached node counts as MaxTtl, so the minimum is MaxTtl
            // only when no path reached the destination.
            var minTtl = traceRoutePaths.Min(path =>
            {
                var endPointHopInfo = path.Nodes.FirstOrDefault(node => node != null && node.HopInfo.DestinationReached);
                if (endPointHopInfo != null)
                {
                    Logger.DebugFormat("GetMinEndPointTtl endPoint Hop:{0}", endPointHopInfo.HopInfo.ToString());
                    return endPointHopInfo.HopInfo.Ttl;
                }
                return Settings.Instance.MaxTtl;
            });


            // if none of the path endpoint is completed we should use the max TTL
            // otherwise the Min TTL
            if (minTtl == Settings.Instance.MaxTtl)
            {
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("None of the paths is complete. Return min endpoint TTL as {0}.{1}{2}",
                        minTtl, Environment.NewLine, string.Join(Environment.NewLine, traceRoutePaths));
            }
            else
            {
                var pathEndpoints = new List<IPAddress>();
                foreach (var path in traceRoutePaths)
                {
                    // Every address at or past the endpoint TTL in every path is gathered. More
                    // than one distinct address means the paths end at different hosts, and
                    // consolidation is refused.
                    var ipsInPath = path.Nodes.Where(node => node.HopInfo.Ttl >= minTtl && node.HopInfo.Ipaddr != null).Select(node => node.HopInfo.Ipaddr).ToList();
                    if (ipsInPath.Count > 0)
                    {
                        pathEndpoints.AddRange(ipsInPath);
                    }
                }
                if (pathEndpoints.Distinct().Count() > 1)
                {
                    allPathsComplete = false;
                    var orgMinTtl = minTtl;
                    // MaxTtl is returned alongside false, and TryConsolidateRoutes stops on the
                    // false result anyway.
                    minTtl = Settings.Instance.MaxTtl;

                    Logger.InfoFormat("The endpoint IP at min endpoint TTL {0} are different. Return min endpoint TTL as {1}.{2}{3}",
                        orgMinTtl, minTtl, Environment.NewLine, string.Join(Environment.NewLine, traceRoutePaths));
                }
                Logger.DebugFormat("return minEndpointTtl: {0}", minTtl);
            }
            minEndpointTtl = minTtl;
            return allPathsComplete;
        }

        /// <summary>
        /// Consolidate a sequence of paths into one,
        /// return <c>null</c> if paths are different and cannot be consolidated,
        /// return empty path if input <paramref name="routes"/> is empty.
        /// </summary>
        /// <param name="routes">A route is a path about how traffic moves through IP PM agent.</param>
        /// <param name="consolidatedRoute">OUT: The consolidated path</param>
        /// <returns><c>true</c> if consolidate success</returns>
        public bool TryConsolidateRoutes(IEnumerable<TraceRoutePath> routes, out TraceRoutePath consolidatedRoute)
        {
            // declare output at first
            consolidatedRoute = null;

            var routeList = routes.EmptyIfNull().ToList();

            // Empty input counts as success with a null consolidatedRoute, so callers must check
            // for null.
            if (routeList.Count == 0)
            {
                Logger.Info("Empty routes. Nothing to consolidate.");
                return true;
            }

            if (routeList.Count == 1)
            {
                // A single path skips validation and IP checks and is only padded with timeout
                // hops.
                consolidatedRoute = UpdatePathToComplete(routeList[0]);
                
                // The last destination-reached node is chosen, since a single path can hold
                // several replies from the destination.
                HopInfo endpoint = consolidatedRoute.Nodes.LastOrDefault(node => node.HopInfo.DestinationReached)?.HopInfo;

                if (endpoint != null)
                {
                    consolidatedRoute.EndpointPacketCounts = GetEndpointPacketsList(new HopInfo[] { endpoint }, endpoint.Ttl, endpoint.Ttl);
                }
                
                Logger.Debug($"ConsolidatedPath: {consolidatedRoute}");
                Logger.Debug($"Endpoint Packet Loss Sequence: " + string.Join(",", consolidatedRoute.EndpointPacketCounts.EmptyIfNull()));
                
                return true;
            }

            Logger.Debug($"Paths before consolidation: {string.Join(Environment.NewLine, routeList)}");

            // ensure all paths are valid, ex. when 2 traceroute run to same destinations but using different ports,
            // it is possible we can see different path structure as lb endpoints can be different per port in a given time
            if (!ValideRoutes(routeList))
                return false;

            List<HopInfo> consolidatedHops = new List<HopInfo>();
            
            // first find the reached endpoint TTL.
            // All paths reach destination or none of the paths reach destination
            if (!GetMinEndPointTtl(routeList, out int minEndpointTtl))
                return false;
            
            // then find the max ttl in all paths
            var maxPathsTtl = routeList.Max(path => path.Nodes.Max(node => node.HopInfo.Ttl));

            IList<PacketCounter> endpointPacketCounts = null;

            var pathCurrTtlIndexArray = new int[routeList.Count];

            // consolidate paths TTL by TTL
            for (var ttl = 0; ttl <= Math.Min(minEndpointTtl, maxPathsTtl); ttl++)
            {
                var hopList = GetPathHopForTtl(ttl, minEndpointTtl, routeList, ref pathCurrTtlIndexArray);
                // Null means a path was out of TTL order at this step.
                if (hopList == null || hopList.Count == 0)
                {
                    return false;
                }

                // check if all hops have same IP
                var ips =
                    hopList
                    .Where(hop => hop?.Ipaddr != null)
                    .Select(hop => hop.Ipaddr).Distinct().ToList();

                // Hops with no address, such as timeouts or missing hops, are ignored here, so a
                // timeout in one path never conflicts with a reply in another.
                if (ips.Count > 1)
                {
                    Logger.Warn(
                        $"Failed to consolidate routes due to Different IP {String.Join(",", ips)} at TTL: {ttl} for paths {Environment.NewLine}{string.Join(Environment.NewLine, routeList)}",
                        ErrCode.From(
                            ErrorCodes.Codes.Probe.FailedToConsolidateRoutesDueToDifferentIps));
                    return false;
                }

                // The counts are taken once, at the first TTL that reaches minEndpointTtl. Before
                // that GetEndpointPacketsList returns null, so the check keeps retrying until
                // then.
                if (endpointPacketCounts == null)
                {
                    endpointPacketCounts = GetEndpointPacketsList(hopList, ttl, minEndpointTtl);
                }

                // This step is checked only by IP, just above, and not by TTL. A TTL mismatch
                // within one step cannot happen because each path gives its hop for this TTL or
                // null.
                var hop = ConsolidateHops(hopList, false, false);
                if (hop != null)
                    consolidatedHops.Add(hop);
            }

            // Remove consecutive duplicate IPs
            var anyHopsRemoved = false;
            // The scan walks from the end so RemoveAt(i) never shifts an element not yet visited.
            // A run of three equal IPs folds right to left into one hop.
            for (int i = consolidatedHops.Count - 1; i > 0; i--) {
                HopInfo currentHop = consolidatedHops[i];
                HopInfo previousHop = consolidatedHops[i - 1];

                if (currentHop != null && previousHop != null && currentHop.Ipaddr != null && previousHop.Ipaddr != null &&
                            currentHop.Ipaddr.Equals(previousHop.Ipaddr)) {
                    // Merge the current hop with the previous one
                    consolidatedHops[i-1] = ConsolidateHops(new List<HopInfo> {previousHop, currentHop}, false, false);
                    // Remove the current hop after merging it with the previous one
                    consolidatedHops.RemoveAt(i);
                    anyHopsRemoved = true;
                }
            }

            // Only complete path if I have not removed hops due consecutive duplicate ips
            if (!anyHopsRemoved)
            {
              UpdatePathToComplete(consolidatedHops);
            }

            consolidatedRoute =
                new TraceRoutePath(
                    consolidatedHops, // limit to min endpoint TTL
                    routeList.ToList().Any(x => x.DestinationReached)) // at least one path reaches end point
                {
                    EndpointPacketCounts = endpointPacketCounts
                };

            Logger.Debug($"ConsolidatedPath: {consolidatedRoute}");
            Logger.Debug($"Endpoint Packet Loss Sequence: " + string.Join(",", endpointPacketCounts.EmptyIfNull()));
            
            return true;
        }

        private static IList<PacketCounter> GetEndpointPacketsList(IEnumerable<HopInfo> hopInfoForTtl, int currTtl, int minEndpointTtl)
        {
            // Below the endpoint TTL there are no endpoint counts, and the caller's null check
            // depends on this.
            if (currTtl < minEndpointTtl)
                return null;
            var counters = new List<PacketCounter>();
           
            foreach (var hop in hopInfoForTtl)
            {
                if (hop == null)
                {
                    // A path with no hop at the endpoint counts as one packet sent and one lost,
                    // matching the counts of a timeout hop.
                    counters.Add(new PacketCounter(1, 1));
                }
                else
                {
                    counters.Add(new PacketCounter(hop.SentPackets, hop.LostPackets));
                }
            }
            return counters;
        }
     
        /// <summary>
        /// Consolidate a group of hops into one and return <c>null</c> if hops cannot be consolidated.
        /// </summary>
        /// <param name="hops">The hops to be consolidated.</param>
        /// <param name="checkTtl">If check TTL equality, set <c>true</c>.</param>
        /// <param name="checkIp">If check IP equality, set <c>true</c>.</param>
        /// <returns>The consolidated hop if hops can be consolidated.</returns>
        public HopInfo ConsolidateHops(IList<HopInfo> hops, bool checkTtl, bool checkIp)
        {
            if (hops == null || hops.Count == 0)
            {
                Logger.Info("hops is null or contains no hop ... failed to consolidate hops.");
                return null;
            }

            // N.B. although the contract of this method says the callers should give us only non-null hops, it could be hops are null
            // this method needs to handle it gracefully, because it can happen in particular when all observers for a "probe" have timed out
            int hopsCount = hops.Count;
            // Nulls are removed first so every later lambda can dereference a hop. The count
            // comparison only tells apart the all-null case, which returns null.
            hops = hops.Where(hop => hop != null).ToList();
            if (hopsCount != hops.Count)
            {
                Logger.Debug("hops contains null hop.");
                if (hops.Count == 0)
                {
                    Logger.Info("hops contains no hop ... failed to consolidate hops.");
                    return null;
                }
            }

            if (Logger.IsDebugEnabled) Logger.Debug("hops before consolidate: " + Environment.NewLine + string.Join(Environment.NewLine, hops));

            // ensure all hops have the same TTL
            var ttls = hops.Where(hop => hop != null).Select(h => h.Ttl).Distinct().ToArray();

            // ensure al hops have the same IP, Timeout Hop may not have ipaddr
            var ips = hops.Where(h => h?.Ipaddr != null).Select(h => h.Ipaddr).Distinct().ToArray();

            if (checkIp && ips.Length > 1)
            {
                Logger.Warn($"Found multiple IPs {String.Join(",", ips.Select(ip => ip.ToString()))} at TTL {String.Join(",", ttls)} ... failed to consolidate hops.",
                            ErrCode.From(
                                ErrorCodes.Codes.Probe.FailedToConsolidateRoutesDueToMultipleIps));
                return null;
            }


            // With checkTtl false, hops with differing TTLs still merge, and the first hop's TTL
            // is kept. Every caller in this class passes false.
            if (!checkTtl || ttls.Length == 1)
            {
                var consolidatedHop = new HopInfo()
                {
                    Fqdn = hops.FirstOrDefault(h => !h.Fqdn.IsEmpty())?.Fqdn,
                    Ipaddr = ips.FirstOrDefault(),
                    Ttl = ttls.First(),
                    Hopstatus = HopInfoHelper.ConsolidateHopStatus(hops)
                };

                // Only statuses whose MeasurementAvailable attribute is set count toward the
                // average. If none qualify, Average over nullable longs gives null rather than
                // throwing.
                consolidatedHop.Responsetime = (long?)hops
                                                .Where(r => MeasurementAvailableStatuses.Contains(r.Hopstatus))
                                                .Average(r => r.Responsetime);
                // Each hop counts as at least one sent packet, so a hop reporting 0 sent still
                // adds 1. For example, hops with 0 and 3 sent give 4.
                consolidatedHop.SentPackets = hops.Sum(r => Math.Max(r.SentPackets, 1));
                consolidatedHop.LostPackets = hops.Sum(r => r.LostPackets);
                consolidatedHop.IcmpExtension = hops.FirstOrDefault(h => !h.IcmpExtension.Equals(IcmpExtension.None))?.IcmpExtension ?? IcmpExtension.None;
                consolidatedHop.Msg = hops.FirstOrDefault(h => !h.Msg.IsEmpty())?.Msg;
                consolidatedHop.EndOfPath = hops.Any(h => h.EndOfPath);
                consolidatedHop.DestinationReached = hops.Any(h => h.DestinationReached);
                return consolidatedHop;
            }

            Logger.Warn($"hops [{string.Join(",", hops.Select(h => $"(IP:{h.Ipaddr}, TTL:{h.Ttl})"))}] contain different TTLs and cannot be consolidated.",
                        ErrCode.From(
                            ErrorCodes.Codes.Probe.HopsCannotBeConsolidatedDueToDifferentTls));
            return null;
        }

        /// <summary>
        /// Update a hops list to a complete hops list.
        /// If a raw tracert result has some timout hops like that:
        /// hop#1 Ip 1.1.1.1, hop#2 timeoutHop, hop#4 ip 2.2.2.2,
        /// this method will add timeout hops with fake info.
        /// After update, this result will be:
        /// hop#1 Ip 1.1.1.1, hop#2 fakeTimeoutHop, hop#3 fakeTimeoutHop, hop#4 ip 2.2.2.2.
        /// </summary>
        /// <param name="hops">Unchecked hops</param>
        private void UpdatePathToComplete(IList<HopInfo> hops)
        {
            if (hops == null || hops.Count == 0)
                return;

            // if the last hop TTL is tail index, the hops list is complete.
            if (hops.Count - 1 == hops[hops.Count - 1].Ttl)
                return;

            for (int i = 0; i < hops.Count; i++)
            {
                // A gap shows as a hop whose TTL is above its index. Inserting a timeout at i
                // shifts the later hop to i+1, and the loop re-checks it there, so a gap of two
                // gets two inserts, e.g. TTLs 0,1,4 become 0,1,2,3,4.
                if (hops[i].Ttl > i)
                {
                    var timeoutHop = CreateTimeoutHop(i, false);
                    hops.Insert(i, timeoutHop);
                    Logger.Info("Hop at TTL:{0} is missing. Add a fake timeout hop at this TTL");
                }
            }
        }

        /// <summary>
        /// Update a path to a complete path
        /// </summary>
        /// <param name="consolidatedPath">Unchecked path</param>
        private TraceRoutePath UpdatePathToComplete(TraceRoutePath consolidatedPath)
        {
            if (consolidatedPath?.Nodes == null || consolidatedPath.Nodes.Count == 0)
                return consolidatedPath;

            var destReached = consolidatedPath.DestinationReached;
            // A last TTL above Count-1 means TTLs are missing somewhere, assuming they are unique
            // and ascending.
            if (consolidatedPath.Nodes.Last().HopInfo.Ttl > consolidatedPath.Nodes.Count - 1)
            {
                Logger.Info("There are missing timout hops in the path.");
                var hops = consolidatedPath.Nodes.Select(node => node.HopInfo).ToList();
                UpdatePathToComplete(hops);
                // A new path is built from the padded list, and the original path's node list
                // stays as it was.
                return new TraceRoutePath(hops, destReached);
            }

            return consolidatedPath;
        }

        private HopInfo CreateTimeoutHop(int ttl, bool endOfPath)
        {
            var timeOutHop = new HopInfo
            {
                Ttl = ttl,
                Fqdn = string.Empty,
                Hopstatus = HopStatus.Timeout,
                Ipaddr = null,
                EndOfPath = endOfPath,
                Responsetime = Settings.Instance.TracerouteTimeout,
                Msg = " ",
                SentPackets = 1,
                LostPackets = 1,
                DestinationReached = false
            };

            return timeOutHop;
        }

        private bool ValideRoutes(IEnumerable<TraceRoutePath> routes)
        {
            foreach (var path in routes.ToList())
            {
                var ttls = path.Nodes.Select(node => node.HopInfo.Ttl).ToList();

                // This assumes the path has at least one node; an empty Nodes list would throw
                // here.
                if (ttls[0] != 0)
                {
                    Logger.Debug("The path has no hop info  probe (ttl = 0). The path is not valid");
                    return false;
                }

                var distinctTtls = ttls.Distinct().ToList();
                if (ttls.Count != distinctTtls.Count)
                {
                    Logger.Debug("The path has duplicated TTL. The path is not valid");
                    return false;
                }

                distinctTtls.Sort();
                // After the uniqueness check, matching the sorted copy proves the TTLs are
                // strictly ascending, though gaps are allowed.
                if (!ttls.SequenceEqual(distinctTtls)) // Path should be sorted by TTL
                {
                    Logger.Debug("The path is not ordered by TTL. The path is not valid");
                    return false;
                }
            }

            return true;
        }
        }
}
