/*
 * Smooths the latency and packet loss of path results in separate void calls and reports its
 * algorithm through SmoothingType; the test result argument is optional.
 */
using System.Collections.Generic;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;

namespace ValteMex.NetPath.Probe.Contract.Smoothing
{
    public interface ISmoother
    {
        void SmoothLatency(IEnumerable<IPathResult> pathResults);
        void SmoothPacketLoss(IEnumerable<IPathResult> pathResults, ITestResult testResult = null);
        SmoothingType SmoothingType { get; }
    }
}
