/*
 * Simulates a traceroute target from the data source. Connect picks one recorded trace for the
 * configured endpoint and returns a random starting sequence number, and GetHop then answers from
 * that trace by TTL.
 */
using System;
using System.Linq;
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public class NetworkResponderTraceRouteClient : ITraceRouteClient
    {
        /// <summary>
        /// Static, so all clients share one generator.
        /// </summary>
        private static readonly Random RandomGen = new Random((int)DateTime.Now.Ticks);

        private INetworkResponderDataSource dataSource;
        /// <summary>
        /// Set by Connect and kept until the next Connect.
        /// </summary>
        private NetworkResponderTrace currentPath;

        public NetworkResponderTraceRouteClient(INetworkResponderDataSource dataSource)
        {
            this.dataSource = dataSource;
        }

        public bool Close()
        {
            return true;
        }

        public uint? Connect(IPAddress serviceAddress, int port)
        {
            try
            {
                // object.Equals accepts a null on either side; any other address or port refuses
                // the connection.
                if (!Equals(serviceAddress, dataSource.EndPointAddress) ||
                    port != dataSource.EndPointPort)
                {
                    return null;
                }

                this.currentPath = this.dataSource.RandomSelectTrace();

                // Next() yields 0..int.MaxValue-1, so the cast to uint never overflows.
                return (uint)RandomGen.Next();
            }
            catch (Exception)
            {
            }

            // Reached when picking the trace throws.
            return null;
        }

        public NetworkResponderHop GetHop(int ttl)
        {
            if (this.currentPath == null)
            {
                return null;
            }

            // The first hop with that TTL wins; the result is null when none matches.
            return this.currentPath.Hops.Where(hop => hop.Ttl == ttl).FirstOrDefault();
        }
    }
}
