/*
 * Event data that carries the TTL of a single traceroute hop.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    public class HopEventArgs : EventArgs
    {
        public int Ttl { get; set; }
    }
}
