/*
 * States of a hop probe as held in ITraceRouteHop.Status, with Unknown as zero.
 */
namespace ValteMex.FreeTools.TracerouteNG.Common.Enums
{
    public enum TraceStatus
    {
        Unknown = 0,
        Sent = 1,
        Completed = 2,
        TimedOut = 3,
        Error = 4
    }
}
