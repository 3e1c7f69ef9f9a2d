/*
 * Hands out the machine's network interface list from one shared array, taking a fresh snapshot
 * from the system only when none is held yet or its expiry time has passed.
 */
using System;
using System.Net.NetworkInformation;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// NetworkInterface.GetAllNetworkInterfaces, read again once CacheExpirationTimeInMinutes has
    /// passed since the last read.
    /// </summary>
    internal class NetworkInterfaceCache
    {
        private readonly object syncRoot = new object();
        private NetworkInterface[] interfaces;
        private DateTime expiration;

        public NetworkInterface[] GetAllNetworkInterfaces()
        {
            // The lock means threads that find the cache stale together still take only one
            // snapshot between them.
            lock (syncRoot)
            {
                // The first call finds interfaces null and always reads. With a 5-minute expiry, a
                // call 4 minutes after a read reuses it, and a call at 5 minutes reads again.
                if (interfaces == null || DateTime.UtcNow >= expiration)
                {
                    interfaces = NetworkInterface.GetAllNetworkInterfaces();
                    expiration = DateTime.UtcNow.AddMinutes(Settings.Instance.CacheExpirationTimeInMinutes);
                }

                // Every caller gets the same cached array, so changing its elements changes what
                // later calls see until the next refresh.
                return interfaces;
            }
        }
    }
}
