/*
 * Process-wide MemoryCache that holds the status of each hop of a traceroute path. Keys are the
 * hex form of the route identity that RouteIdentityProvider gives for a path and node index. Set
 * reads the status from the path itself, with a default expiry taken from settings. UpdateCache
 * stores every node of a path. Get reports None for absent or expired entries.
 */
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using PcapDotNet.Base;
using ValteMex.NetPath.Probe.Contract.Models;
using System;
using System.Runtime.Caching;
using ValteMex.NetPath.Probe.Contract.Route;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal class HopStatusCache : MemoryCache
    {
        /// <summary>
        /// Only instance; the constructor is private.
        /// </summary>
        public static readonly HopStatusCache Instance = new HopStatusCache();

        private HopStatusCache() : base("defaultHopStatusCache")
        {
        }

        public HopStatus Get(int nodeIndex, TraceRoutePath path)
        {
            // A missing key also gives None, so use Contains to tell a cached None from no entry.
            return (HopStatus)(Get(CreateHopKey(nodeIndex, path)) ?? HopStatus.None);
        }

        public void Set(int nodeIndex, TraceRoutePath path, DateTimeOffset absoluteExpiration)
        {
            Set(CreateHopKey(nodeIndex, path), path.GetHopStatus(nodeIndex), absoluteExpiration);
        }

        public void Set(int nodeIndex, TraceRoutePath path)
        {
            // With a setting of 5, the entry expires five minutes from now, an absolute time that
            // reads do not extend.
            Set(nodeIndex, path, DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes));
        }

        public void Remove(int nodeIndex, TraceRoutePath path)
        {
            Remove(CreateHopKey(nodeIndex, path));
        }

        public bool Contains(int nodeIndex, TraceRoutePath path)
        {
            return Contains(CreateHopKey(nodeIndex, path));
        }

        private string CreateHopKey(int nodeIndex, TraceRoutePath path) => RouteIdentityProvider.Instance.Get(path, nodeIndex).BytesSequenceToHexadecimalString();

        public void UpdateCache(TraceRoutePath path)
        {
            // The node count is read once, before the loop.
            for (int i = 0, count = path.Nodes.Count; i < count; i++)
            {
                Set(i, path);
            }
        }
    }
}
