/*
 * Keeps per-endpoint traceroute knowledge in memory, keyed by endpoint and port, with each entry
 * expiring CacheExpirationTimeInMinutes after it is set. It stores the highest TTL that answered,
 * the TTLs at which every probe timed out, and a flag that turns off connection-based probing.
 * UpdateCache writes after a job: it derives the highest responsive TTL from the job's paths or
 * hops, stores TTLs that only timed out, and removes TTLs that got any answer. GetCachedMaxTtl and
 * ContainsHop read this back for later jobs. A ReaderWriterLockSlim guards the cache through
 * private Set, Remove and Contains wrappers and explicit lock sections.
 */
using System;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal class TimeoutHopsCache : MemoryCache
    {
        public static readonly TimeoutHopsCache Instance = new TimeoutHopsCache();

        private static readonly Log Log = new Log();

        /// <summary>
        /// Not recursive by default, so code already holding it calls base.Contains, base.Set and
        /// base.Remove directly; the private wrappers would try to take it again and throw.
        /// </summary>
        private readonly ReaderWriterLockSlim memoryCacheLock = new ReaderWriterLockSlim();

        private TimeoutHopsCache() : base("defaultTimeoutHopsCache")
        {
        }

        internal void Clear()
        {
            // Copies the keys into a list first, then removes each through the locked Remove,
            // taking the write lock once per key.
            foreach (var key in this.Select(kvp => kvp.Key).ToList())
            {
                this.Remove(key);
            }
        }

        /// <summary>
        /// Returns the stored highest TTL plus MaxTimeoutHops, capped at MaxTtl, or MaxTtl when
        /// nothing is stored; e.g. stored 8, MaxTimeoutHops 3 and MaxTtl 30 give min(11, 30) = 11.
        /// </summary>
        public int GetCachedMaxTtl(JobSettings jobSettings)
        {
            memoryCacheLock.EnterReadLock();
            try
            {
                return base.Contains(CreateKeyForMaxResponsiveTtl(jobSettings.Endpoint, jobSettings.EndpointPort), null)
                    ? Math.Min((int)this.Get(CreateKeyForMaxResponsiveTtl(jobSettings.Endpoint, jobSettings.EndpointPort)) + Settings.Instance.MaxTimeoutHops, Settings.Instance.MaxTtl)
                    : Settings.Instance.MaxTtl;
            }
            finally
            {
                memoryCacheLock.ExitReadLock();
            }
        }

        public bool IsCachedTimeoutHop(HopInfo hopInfo, JobSettings jobSettings)
        {
            return ContainsHop(hopInfo.Ttl, jobSettings);
        }

        public bool IsCachedTimeoutNode(Node node, JobSettings jobSettings)
        {
            return this.IsCachedTimeoutHop(node.HopInfo, jobSettings);
        }

        public void SetMaxResponsiveHopTtl(JobSettings jobSettings, int maxTtl)
        {
            this.Set(CreateKeyForMaxResponsiveTtl(jobSettings.Endpoint, jobSettings.EndpointPort), maxTtl, DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes));
        }

        public void DisableConnectionBasedProbing(JobSettings jobSettings)
        {
            // Stores false under the ConnectionRunnerEnabled key, which
            // IsConnectionBasedProbingDisabled reads back as disabled.
            Set(CreateKeyForConnectionBasedProbing(jobSettings.Endpoint, jobSettings.EndpointPort), false, DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes));
        }

        public bool IsConnectionBasedProbingDisabled(JobSettings jobSettings)
        {
            memoryCacheLock.EnterReadLock();
            try
            {
                // With no entry, or once it has expired, probing counts as enabled and false is
                // returned.
                if (base.Contains(CreateKeyForConnectionBasedProbing(jobSettings.Endpoint, jobSettings.EndpointPort), null))
                {
                    return !(bool)Get(CreateKeyForConnectionBasedProbing(jobSettings.Endpoint, jobSettings.EndpointPort));
                }
            }
            finally
            {
                memoryCacheLock.ExitReadLock();
            }
            return false;
        }

        public bool ContainsHop(int ttl, JobSettings jobSettings)
        {
            return Contains(CreateKeyForTimeout(ttl, jobSettings));
        }

        public bool UpdateCache(ITracerouteJob job)
        {
            // Hops of all path nodes are preferred; the job's raw hop list is used only when the
            // paths hold none.
            var interimHops = job.Paths.SelectMany(p => p.Nodes.Select(n => n.HopInfo)).ToList();
            if (interimHops.Count == 0)
            {
                interimHops = new System.Collections.Generic.List<HopInfo>(job.Hops);
            }

            if (interimHops.Count == 0)
            {
                Log.Info($"{job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} - no hops found. Can't cache timeout hops.");
                return false;
            }

            // Highest TTL that answered with Reachable or Reset, or 0 if none did; e.g. answers at
            // TTL 3 and 7 give 7.
            var highestResponsiveHop = interimHops
                .Where(x => x.Hopstatus == HopStatus.Reachable || x.Hopstatus == HopStatus.Reset)
                .Select(x => x.Ttl)
                .DefaultIfEmpty(0)
                .Max();

            // A result of 0 or 1 becomes MaxTtl, so a run with no answer beyond TTL 1 sets the
            // stored value back to MaxTtl whenever it was lower.
            highestResponsiveHop = highestResponsiveHop <= 1
                ? Settings.Instance.MaxTtl
                : highestResponsiveHop;

            // Absent entries read as MaxTtl. With MaxTtl 30: stored 10 and new 7 keeps 10, stored
            // 10 and new 12 stores 12, and stored 30 and new 7 stores 7.
            var cachedMaxTtl = (int?)Get(CreateKeyForMaxResponsiveTtl(job.JobSettings.Endpoint, job.JobSettings.EndpointPort)) ?? Settings.Instance.MaxTtl;
            // A stored value equal to MaxTtl, or none, means "unknown" and is always replaced.
            // Otherwise the stored value only grows: a lower new value never overwrites it.
            if (cachedMaxTtl == Settings.Instance.MaxTtl || cachedMaxTtl < highestResponsiveHop)
            {
                Log.Debug(
                    $"Set {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} maxTtl to be {highestResponsiveHop}");
                SetMaxResponsiveHopTtl(job.JobSettings, highestResponsiveHop);
            }
            else
            {
                Log.Debug(
                    $"Keep {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} existing maxTtl {cachedMaxTtl}. Not replace it with new maxTtl {highestResponsiveHop}");
            }

            // TTLs of 0 or below are skipped; hops are grouped by TTL because several probes of
            // one TTL can be present, and a TTL is judged on all of them together.
            var interimGroupedHops = interimHops.Where(h => h.Ttl > 0).GroupBy(x => x.Ttl).ToArray();

            // Held across both loops, so a reader sees either none or all of this job's timeout
            // changes; inside it only base members are used.
            memoryCacheLock.EnterWriteLock();
            try
            {
                // A TTL whose every probe timed out is cached with its average response time, or
                // TracerouteTimeout when no probe has one, since the average of only null values
                // is null; e.g. TTL 4 with three timeouts and no times stores TracerouteTimeout.
                foreach (var hops in interimGroupedHops.Where(y => y.All(z => z.Hopstatus == HopStatus.Timeout)))
                {
                    var key = CreateKeyForTimeout(hops.Key, job.JobSettings);
                    base.Set(key, hops.Average(x => x.Responsetime) ?? Settings.Instance.TracerouteTimeout, DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes), null);
                }

                // A single non-timeout answer at a TTL deletes any earlier timeout entry for it.
                foreach (var hops in interimGroupedHops.Where(y => y.Any(z => z.Hopstatus != HopStatus.Timeout)))
                {
                    base.Remove(CreateKeyForTimeout(hops.Key, job.JobSettings), null);
                }

                // Returns true whenever any hops were found, even if no TTL was stored or removed.
                return true;
            }
            finally
            {
                memoryCacheLock.ExitWriteLock();
            }
        }

        private static string CreateKeyForTimeout(int ttl, JobSettings jobSettings)
        {
            return CreateCacheKey(CacheDataType.Timeout, jobSettings.Endpoint, jobSettings.EndpointPort, ttl);
        }

        private static string CreateCacheKey(CacheDataType type, string endpoint, int port,
            int? ttl = null)
        {
            // Example: Timeout for endpoint host, port 443 and TTL 5 gives "Timeout=host:443;5";
            // without a TTL the key ends in ";", and a null endpoint becomes empty.
            return $"{type}={endpoint ?? string.Empty}:{port};{ttl}";
        }

        private static string CreateKeyForMaxResponsiveTtl(string endpoint, int port)
        {
            return CreateCacheKey(CacheDataType.MaxResponsiveTtl, endpoint, port);
        }

        private static string CreateKeyForConnectionBasedProbing(string endpoint, int port)
        {
            return CreateCacheKey(CacheDataType.ConnectionRunnerEnabled, endpoint, port);
        }

        /// <summary>
        /// These wrappers hide base overloads that take an optional region, so calls from this
        /// class with exactly these arguments bind here and take the lock.
        /// </summary>
        private void Remove(string key)
        {
            memoryCacheLock.EnterWriteLock();
            try
            {
                base.Remove(key);
            }
            finally
            {
                memoryCacheLock.ExitWriteLock();
            }
        }

        private bool Contains(string key)
        {
            memoryCacheLock.EnterReadLock();
            try
            {
                return base.Contains(key);
            }
            finally
            {
                memoryCacheLock.ExitReadLock();
            }
        }

        private void Set(string key, object value, DateTimeOffset timeOffset)
        {
            memoryCacheLock.EnterWriteLock();
            try
            {
                base.Set(key, value, timeOffset);
            }
            finally
            {
                memoryCacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Each name becomes the key prefix, keeping the three kinds of entry for one endpoint and
        /// port apart.
        /// </summary>
        private enum CacheDataType
        {
            MaxResponsiveTtl,
            Timeout,
            ConnectionRunnerEnabled,
        }
    }
}
