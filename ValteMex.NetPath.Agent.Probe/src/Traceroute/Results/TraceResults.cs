/*
 * Per-endpoint tally of how often each path, node and edge cache key has been seen. Update adds
 * one traced path, counting its own key plus each of its node and edge keys. The getters return
 * key sets copied from the concurrent dictionaries, either flat or grouped by the numeric prefix
 * of each key.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NetworkElementType = ValteMex.NetPath.Agent.Probe.Traceroute.Jobs.NetworkElementType;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results
{
    internal class TraceResults
    {
        public string EndpointId { get; }

        public void Reset()
        {
            // Counts and keys are dropped while EndpointId stays, so the same instance can start a
            // fresh tally.
            uniqueEdges.Clear();
            uniqueNodes.Clear();
            uniquePaths.Clear();
        }

        private readonly ConcurrentDictionary<string, int> uniqueEdges = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<string, int> uniqueNodes = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<string, int> uniquePaths = new ConcurrentDictionary<string, int>();

        public TraceResults(string endpointId)
        {
            EndpointId = endpointId;
        }

        public bool IsEmpty()
        {
            // Node counts do not affect emptiness; only edges and paths are checked.
            return !uniqueEdges.Any() && !uniquePaths.Any();
        }

        public void Update(Jobs.TraceRoutePath path)
        {
            var pathCachekey = path.GetCacheKey();
            // AddOrUpdate starts a new key at 1 and adds one to an existing key, so the same path
            // seen twice counts 2.
            uniquePaths.AddOrUpdate(pathCachekey, 1, (k, v) => v + 1);

            foreach (var node in path.Nodes)
            {
                var nodeCachekey = node.GetCacheKey();
                uniqueNodes.AddOrUpdate(nodeCachekey, 1, (k, v) => v + 1);
            }

            foreach (var edge in path.Edges)
            {
                var edgeCachekey = edge.GetCacheKey();
                uniqueEdges.AddOrUpdate(edgeCachekey, 1, (k, v) => v + 1);
            }
        }

        public HashSet<string> GetUniquePathIds()
        {
            return new HashSet<string>(uniquePaths.Keys, System.StringComparer.InvariantCulture);
        }

        internal HashSet<string> GetUniqueCompositeNetworkElementIds(NetworkElementType type)
        {
            return new HashSet<string>(
                type == NetworkElementType.Edge ? uniqueEdges.Keys : uniqueNodes.Keys, System.StringComparer.InvariantCulture);
        }

        public Dictionary<int, HashSet<string>> GetUniqueNetworkElementIds(NetworkElementType type)
        {
            ICollection<string> cache = type == NetworkElementType.Edge ? uniqueEdges.Keys : uniqueNodes.Keys;
            var marked = new Dictionary<int, HashSet<string>>();
            foreach (string cachekey in cache)
            {
                int indexId;
                // Keys are read as index:id; for 3:ab the id ab joins the set under 3, a key whose
                // prefix is not an integer is skipped, and text after a second colon is dropped.
                string[] splits = cachekey.Split(':');
                if(int.TryParse(splits[0], out indexId)){
                    HashSet<string> set;
                    if (!marked.TryGetValue(indexId, out set))
                    {
                        set = new HashSet<string>(System.StringComparer.InvariantCulture);
                        marked[indexId] = set;
                    }
                    set.Add(splits[1]);

                }
            }
            return marked;
        }
    }
}
