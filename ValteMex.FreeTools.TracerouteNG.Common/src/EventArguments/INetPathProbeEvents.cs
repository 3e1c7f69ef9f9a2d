using System;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    /// <summary>
    /// Events a trace-route probe raises. ResolveIpAddressStarted comes before
    /// ResolveIpAddressCompleted for one address, and RunStarted before RunCompleted for one round.
    /// HopTimedOut and EndPointResponded use HopEventArgs rather than HopUpdatedEventArgs.
    /// </summary>
    public interface INetPathProbeEvents
    {
        // The event happens when a hop's info is updated
        event EventHandler<HopUpdatedEventArgs> HopUpdated;

        // The event happens when a hop timed out
        event EventHandler<HopEventArgs> HopTimedOut;

        // The event happens when an endpoint responded.
        event EventHandler<HopEventArgs> EndPointResponded;

        // The event happens when paths are updated
        event EventHandler<PathsUpdatedEventArgs> PathsUpdated;

        // The event happens before trace-route starts to resolve the IP address
        event EventHandler<ResolveIpAddressEventArgs> ResolveIpAddressStarted;

        // The event happens when the IP address is resolved
        event EventHandler<ResolveIpAddressEventArgs> ResolveIpAddressCompleted;

        // The event happens when a round of trace-route runs is going to start
        event EventHandler<RunEventArgs> RunStarted;

        // The event happens when a round of trace-route runs is completed
        event EventHandler<RunEventArgs> RunCompleted;

        // The trace-route task status is updated
        event EventHandler<UpdateStatusEventArgs> UpdateStatus;
    }
}
