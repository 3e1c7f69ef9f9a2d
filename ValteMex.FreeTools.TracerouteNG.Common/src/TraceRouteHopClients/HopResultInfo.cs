/*
 * Extends a hop result with a raw payload byte array.
 */
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;

public class HopResultInfo : HopResult
{
    public byte[] Payload { get; set; }
}
