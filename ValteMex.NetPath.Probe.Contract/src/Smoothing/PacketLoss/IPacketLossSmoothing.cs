/*
 * Smooths endpoint packet loss across path results, with an optional test result, and reports
 * which SmoothingType it implements.
 */
using System.Collections.Generic;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss
{
    public interface IPacketLossSmoothing
    {
        void SmoothEndPointPacketLoss(IEnumerable<IPathResult> pathResults, ITestResult testResult = null);
        SmoothingType SmoothingType { get; }
    }
}
