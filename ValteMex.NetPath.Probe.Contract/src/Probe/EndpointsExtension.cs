/*
 * Converts between lists of endpoints and comma-separated text that uses the Endpoint text form.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Probe.Contract.Probe
{
    public static class EndpointsExtension
    {
        private static readonly Log Log = new Log();

        /// <summary>
        /// As an extension this is reached only by a static call such as
        /// EndpointsExtension.ToString(list), because an instance call resolves to object.ToString
        /// first.
        /// </summary>
        public static string ToString(this IEnumerable<Endpoint> endpoints)
        {
            return string.Join(",", endpoints.Select(e => e.ToString()));
        }

        public static IList<Endpoint> ToEndpoints(this string endpoints)
        {
            // Each piece is trimmed and parsed on its own, and failing entries are logged and
            // skipped. An empty string therefore gives an empty list plus one warning.
            var endpointStringsList = endpoints.Split(',').Select(s => s.Trim());
            var res = new List<Endpoint>();
            foreach (var endpointString in endpointStringsList)
            {
                try
                {
                    res.Add(Endpoint.Parse(endpointString));
                }
                catch
                {
                    Log.Warn("Bad endpoint " + endpointString);
                }
            }

            return res;
        }
    }
}
