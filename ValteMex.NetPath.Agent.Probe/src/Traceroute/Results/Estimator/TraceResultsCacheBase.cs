/*
 * Accumulates the unique path ids and edge keys of past trace runs and compares a new run against
 * them as mark-recapture counts. UpdateCache folds a run in after a derived class's
 * UpdateCachedResults hook has seen it. ConvertToMrmCounts reads the cache without changing it.
 * Counting a run after folding it in makes every captured path and edge recaptured, so the new
 * counts are zero. ResetCache starts the population over.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    /// <summary>
    /// The marked population of a mark-recapture estimate: every unique path and edge seen in the
    /// runs folded in so far. Edge keys are "index:id", the index being the TTL of the edge.
    /// </summary>
    internal abstract class TraceResultsCacheBase : ITraceResultsCache
    {
        /// <summary>
        /// Used as sets: only the keys matter and each value is true, so adding a key twice keeps
        /// one entry.
        /// </summary>
        protected ConcurrentDictionary<string, bool> UniquePaths { get; } = new ConcurrentDictionary<string, bool>();
        protected ConcurrentDictionary<string, bool> UniqueEdges { get; } = new ConcurrentDictionary<string, bool>();

        public void ResetCache()
        {
            UniquePaths.Clear();
            UniqueEdges.Clear();
        }

        /// <summary>
        /// The derived cache sees the run before it joins the marked population.
        /// </summary>
        public void UpdateCache(TraceResults traceResults)
        {
            // Runs before the keys are added, so an override sees the cache as it was before this
            // run.
            UpdateCachedResults(traceResults);
            foreach (var pathId in traceResults.GetUniquePathIds())
            {
                UniquePaths[pathId] = true;
            }

            foreach (var edgeKey in traceResults.GetUniqueCompositeNetworkElementIds(NetworkElementType.Edge))
            {
                UniqueEdges[edgeKey] = true;
            }
        }

        public int GetCountOfMarkedUniquePaths(string endpoint)
        {
            return UniquePaths.Count;
        }

        public int GetCountOfMarkedUniqueEdges(string endpoint)
        {
            return UniqueEdges.Count;
        }

        protected virtual void UpdateCachedResults(TraceResults traceResults)
        {
        }

        /// <summary>
        /// Marked (cached), captured (in the results), recaptured (in both) and new (only in the
        /// results) counts; edge counts are kept per edge index.
        /// </summary>
        internal MrmCounts ConvertToMrmCounts(TraceResults traceResults)
        {
            var capturedPaths = traceResults.GetUniquePathIds();
            var counts = new MrmCounts
            {
                NumOfMarkedUniquePaths = UniquePaths.Count,
                NumOfCapturedUniquePaths = capturedPaths.Count,
                NumOfRecapturedUniquePaths = capturedPaths.Count(UniquePaths.ContainsKey)
            };
            // Example: 5 captured paths of which 3 are already marked give 2 new.
            counts.NumOfCapturedNewUniquePaths = counts.NumOfCapturedUniquePaths - counts.NumOfRecapturedUniquePaths;

            // Groups marked edge keys by the integer before the first colon, e.g. 3:a, 3:b and 5:c
            // give 2 at index 3 and 1 at index 5. A key without a colon makes Substring throw
            // ArgumentOutOfRangeException.
            foreach (var marked in UniqueEdges.Keys.GroupBy(k => int.Parse(k.Substring(0, k.IndexOf(':')))))
            {
                counts.NumOfMarkedUniqueEdges[marked.Key] = marked.Count();
            }

            foreach (var captured in traceResults.GetUniqueNetworkElementIds(NetworkElementType.Edge))
            {
                // Rebuilds the index:id key to look up each captured edge; e.g. ids a and d at
                // index 3, with 3:a marked, give 1 recaptured and 1 new. An index seen only in the
                // cache gets no captured entry, and an index seen only in this run gets no marked
                // entry.
                var recaptured = captured.Value.Count(id => UniqueEdges.ContainsKey(captured.Key + ":" + id));
                counts.NumOfCapturedUniqueEdges[captured.Key] = captured.Value.Count;
                counts.NumOfRecapturedUniqueEdges[captured.Key] = recaptured;
                counts.NumOfCapturedNewUniqueEdges[captured.Key] = captured.Value.Count - recaptured;
            }

            return counts;
        }

        internal class MrmCounts
        {
            public int NumOfMarkedUniquePaths { get; set; }
            public int NumOfCapturedUniquePaths { get; set; }
            public int NumOfRecapturedUniquePaths { get; set; }
            public int NumOfCapturedNewUniquePaths { get; set; }
            public Dictionary<int, int> NumOfMarkedUniqueEdges { get; } = new Dictionary<int, int>();
            public Dictionary<int, int> NumOfCapturedUniqueEdges { get; } = new Dictionary<int, int>();
            public Dictionary<int, int> NumOfRecapturedUniqueEdges { get; } = new Dictionary<int, int>();
            public Dictionary<int, int> NumOfCapturedNewUniqueEdges { get; } = new Dictionary<int, int>();

            public override string ToString()
            {
                return $"Paths M/C/R/N: {NumOfMarkedUniquePaths}/{NumOfCapturedUniquePaths}/{NumOfRecapturedUniquePaths}/{NumOfCapturedNewUniquePaths}, " +
                       $"Edges M/C/R/N: {NumOfMarkedUniqueEdges.Values.Sum()}/{NumOfCapturedUniqueEdges.Values.Sum()}/{NumOfRecapturedUniqueEdges.Values.Sum()}/{NumOfCapturedNewUniqueEdges.Values.Sum()}";
            }
        }
    }
}
