/*
 * Bundles the output of one probe poll: the test summary, all path results, probe and
 * endpoint-service ids, poll timing and final status, plus attachments from ISupportsAttachments.
 * Every member can be set.
 */
using System;
using System.Collections.Generic;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Probe.Contract.Results
{
    public interface INetPathProbeResults : ISupportsAttachments
    {
        ITestResult TestResult { get; set; }
        List<IPathResult> PathResults { get; set; }
        int EndpointServiceId { get; set; }
        int ProbeId { get; set; }
        DateTime PollTimeStamp { get; set; }
        DateTime PollingFinished { get; set; }
        TimeSpan Duration { get; set; }
        NetPathProbeStatus ProbeStatus { get; set; }
    }
}
