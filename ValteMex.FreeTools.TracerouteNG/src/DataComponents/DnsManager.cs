/*
 * Turns IP address strings into host names through DnsResolver.Default and keeps each answer in a
 * cache shared by both methods, keyed by the same string. GetHostNameForIp does not wait for the
 * lookup: an uncached address gets an empty string, and a later call finds the name once the
 * lookup has finished. GetHostNameForEndpointIp waits for the lookup and returns its answer. Both
 * send any exception to ConsoleDisplay.Error and return an empty string.
 */
using System.Collections.Concurrent;
using System.Net;
using ValteMex.FreeTools.TracerouteNG.DisplayComponents;
using ValteMex.FreeTools.TracerouteNG.Common.Extensions;
using ValteMex.NetPath.Probing.Common.Util;

namespace ValteMex.FreeTools.TracerouteNG.DataComponents
{
    public static class DnsManager
    {
        /// <summary>
        /// The shown code only adds entries, so a name resolved once is reused for the whole
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> hostNameByIpAddress = new ConcurrentDictionary<string, string>();

        public static string GetHostNameForIp(string ipAddress)
        {
            try
            {
                if (hostNameByIpAddress.TryGetValue(ipAddress, out var inCache))
                    return inCache;

                // The lookup is started but not awaited, so the first call for an address always
                // falls through to the empty string below.
                DnsResolver.Default
                    .GetFqdnAsync(IPAddress.Parse(ipAddress))
                    .ContinueWith(task =>
                    {
                        // Runs on a continuation thread while the dictionary is read elsewhere, so
                        // the dictionary is a concurrent one.
                        hostNameByIpAddress[ipAddress] = task.Result;
                        return task.Result;
                    });
            }
            catch (System.Exception e)
            {
                ConsoleDisplay.Error(e);
            }

            // Reached when the address is not yet cached, or when the address does not parse.
            return string.Empty;
        }

        public static string GetHostNameForEndpointIp(string ipAddress)
        {
            try
            {
                if (hostNameByIpAddress.TryGetValue(ipAddress, out var inCache))
                    return inCache;

                // Result blocks the caller until the lookup and cache write finish; a failed task
                // throws an AggregateException here, which the catch below handles.
                return DnsResolver.Default
                    .GetFqdnAsync(IPAddress.Parse(ipAddress))
                    .ContinueWith(task =>
                    {
                        hostNameByIpAddress[ipAddress] = task.Result;
                        return task.Result;
                    })
                    .Result;
            }
            catch (System.Exception e)
            {
                ConsoleDisplay.Error(e);
            }

            return string.Empty;
        }
    }
}
