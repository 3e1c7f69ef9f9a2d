/*
 * Holds the responder's configured endpoint and a list of recorded traces, and picks one trace
 * uniformly at random.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ValteMex.NetPath.Agent.Probe.NetworkResponder
{
    public class NetworkResponderDataSource : INetworkResponderDataSource
    {
        /// <summary>
        /// Seeded from the low 16 bits of the clock ticks, so there are at most 65,536 distinct
        /// sequences.
        /// </summary>
        private Random random = new Random((int)DateTime.Now.Ticks & 0x0000FFFF);

        public NetworkResponderDataSource()
        {
            Traces = new List<NetworkResponderTrace>();
        }

        public IPAddress EndPointAddress
        {
            get;
            set;
        }

        public ushort EndPointPort
        {
            get;
            set;
        }

        public IList<NetworkResponderTrace> Traces
        {
            get;
            set;
        }

        /// <summary>
        /// The index is drawn from 0 to Count-1. An empty list yields index 0, which the indexer
        /// rejects.
        /// </summary>
        public NetworkResponderTrace RandomSelectTrace()
        {
            return Traces[random.Next(this.Traces.Count)];
        }
    }
}
