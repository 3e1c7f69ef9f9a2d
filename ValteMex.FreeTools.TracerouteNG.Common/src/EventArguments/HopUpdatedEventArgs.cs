/*
 * Carries one hop's data for the HopUpdated event, plus a flag marking the last hop.
 */
using System;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    public class HopUpdatedEventArgs : EventArgs
    {
        public ITraceRouteHop HopInfo { get; set; }
        public bool IsLastHop { get; set; }
        /// <summary>
        /// Nullable, so it can stay unset when no endpoint TTL is known.
        /// </summary>
        public int? EndPointTtl { get; set; }
        public string ProbeType { get; set; }
    }
}
