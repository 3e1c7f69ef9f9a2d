/*
 * Resolves host names to addresses and addresses back to names through an IDnsWrapper, keeping
 * results in the process-wide MemoryCache.Default behind one static reader-writer lock. Each
 * lookup reads the cache under the read lock, falls back to DNS, then stores the outcome under the
 * write lock. Failed lookups are cached as empty results, so repeated lookups skip DNS until the
 * entry expires. The cache and lock are static, so all instances, including Default, share
 * entries.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.NetPath.Shared.Extensions;
using IPAddress = System.Net.IPAddress;

namespace ValteMex.NetPath.Probing.Common.Util
{
    public sealed class DnsResolver
    {
        private readonly IDnsWrapper dnsWrapper;

        internal DnsResolver(IDnsWrapper dnsWrapper)
        {
            this.dnsWrapper = dnsWrapper;
        }

        public async Task<IPAddress[]> GetIpHostEntryAsync(string hostName, bool useCache)
        {
            // Literal addresses return at once and never touch the cache or DNS.
            if (IPAddress.TryParse(hostName, out var ipAddress))
            {
                return new [] { ipAddress };
            }
            if (useCache)
            {
                try
                {
                    // Cache read errors are only logged, so the method falls through to a live
                    // lookup.
                    MemoryCacheLock.EnterReadLock();
                    if (Cache.Get(GenerateCacheKey(hostName)) is IPAddress[] ipEntries)
                    {
                        return ipEntries;
                    }
                }
                catch
                {
                    Logger.Warn($"Encounter issues when retrieving results from cache for Host: {hostName}. Requesting IP from DNS server...",
                        ErrCode.From(Codes.Probe.DnsResolverFailedDuringRetrievingDataFromCache)
                    );
                }
                finally
                {
                    // Checking IsReadLockHeld keeps the finally from releasing a lock that
                    // EnterReadLock never acquired.
                    if (MemoryCacheLock.IsReadLockHeld)
                    {
                        MemoryCacheLock.ExitReadLock();
                    }
                }
            }

            try
            {
                // No lock is held across this await. The write lock is entered and released
                // afterwards within a single continuation, which ReaderWriterLockSlim needs
                // because it is bound to the thread that acquired it.
                var hostEntry = await dnsWrapper.GetHostEntryAsync(hostName);
                var ipAddresses = hostEntry.AddressList;
                if (ipAddresses != null)
                {
                    // Successful resolutions stay cached for five minutes, and Set replaces any
                    // earlier entry, including a cached failure.
                    var dnsCachePolicy = new CacheItemPolicy()
                    {
                        AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(5)
                    };
                    MemoryCacheLock.EnterWriteLock();
                    Cache.Set(GenerateCacheKey(hostName), ipAddresses, dnsCachePolicy);

                    return ipAddresses;
                }

                // A null address list returns an empty array without caching it, so the next call
                // asks DNS again.
                return Array.Empty<IPAddress>();
            }
            catch
            {
                Logger.DebugFormat("Encounter errors when resolving HostName: {0}. Likely because the IP doesn't have a name.",
                    hostName
                );

                // Failures are cached as an empty array for one minute, so a failed name goes back
                // to DNS sooner than a resolved one.
                var dnsNotFoundCachePolicy = new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1)
                };
                MemoryCacheLock.EnterWriteLock();
                Cache.Set(GenerateCacheKey(hostName), Array.Empty<IPAddress>(), dnsNotFoundCachePolicy);

                return Array.Empty<IPAddress>();
            }
            finally
            {
                if (MemoryCacheLock.IsWriteLockHeld)
                {
                    MemoryCacheLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Looks only at host-name entries and takes no lock; a cached failed lookup also counts as
        /// present.
        /// </summary>
        public bool HasCachedIp(string hostName)
        {
            return Cache.Contains(GenerateCacheKey(hostName));
        }

        /// <summary>
        /// Reverse-resolves an address with the same sequence: read the cache, query DNS, write the
        /// cache. Both success and failure stay cached for CacheExpirationTimeInMinutes.
        /// </summary>
        public async Task<string> GetFqdnAsync(IPAddress ip)
        {
            // A null address yields an empty string without any lookup.
            if (ip == null)
            {
                return string.Empty;
            }

            try
            {
                MemoryCacheLock.EnterReadLock();
                if (Cache.Get(GenerateCacheKey(ip)) is string fqdn)
                {
                    return fqdn;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Encounter issues when retrieving results from cache for IP: {ip}. Requesting FQDN name from DNS server ...{ex.Message}",
                    ErrCode.From(Codes.Probe.DnsResolverFailedDuringRetrievingDataFromCache, ex)
                );
            }
            finally
            {
                if (MemoryCacheLock.IsReadLockHeld)
                {
                    MemoryCacheLock.ExitReadLock();
                }
            }

            try
            {
                var hostEntry = await dnsWrapper.GetHostEntryAsync(ip.ToString());
                var fqdn = hostEntry.HostName;
                // A null host name is returned as is and is not cached.
                if (fqdn != null)
                {
                    var fqdnCachePolicy = new CacheItemPolicy()
                    {
                        AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes)
                    };
                    MemoryCacheLock.EnterWriteLock();
                    // Add keeps an existing entry instead of replacing it, unlike Set in the
                    // host-name path.
                    Cache.Add(GenerateCacheKey(ip), fqdn, fqdnCachePolicy);
                }

                return fqdn;
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Encounter errors when resolving IP {0}. {1}: {2}",
                    ip, ex.GetType(), ex.Message
                );

                var ipCachePolicy = new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes)
                };
                MemoryCacheLock.EnterWriteLock();
                // An empty string marks a failed reverse lookup, and the cache check above returns
                // it as a hit.
                Cache.Add(GenerateCacheKey(ip), string.Empty, ipCachePolicy);

                return string.Empty;
            }
            finally
            {
                if (MemoryCacheLock.IsWriteLockHeld)
                {
                    MemoryCacheLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Separate prefixes keep host-name entries and address entries apart in the shared cache.
        /// </summary>
        private string GenerateCacheKey(string hostName)
        {
            return $"Cyclops_IPHostEntry_{hostName}";
        }

        private string GenerateCacheKey(IPAddress ip)
        {
            return $"Cyclops_Dns_{ip?.ToString() ?? "null"}";
        }
        
        private static readonly Log Logger = new Log();
        public static readonly DnsResolver Default = new DnsResolver(DnsWrapper.Default);
        private static readonly ObjectCache Cache = MemoryCache.Default;
        private static readonly ReaderWriterLockSlim MemoryCacheLock = new ReaderWriterLockSlim();
    }

    /// <summary>
    /// A thin singleton over Dns.GetHostEntryAsync. Because its constructor is private, any other
    /// IDnsWrapper has to reach DnsResolver through DnsResolver's internal constructor.
    /// </summary>
    public class DnsWrapper : IDnsWrapper
    {
        private DnsWrapper() { }

        public async Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress)
        {
            return await Dns.GetHostEntryAsync(hostNameOrAddress);
        }

        public static readonly DnsWrapper Default = new DnsWrapper();
    }
}
