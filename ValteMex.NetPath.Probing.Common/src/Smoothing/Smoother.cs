/*
 * Bundles the two smoothing steps for probe results. A packet-loss strategy is chosen once at
 * construction from the requested type, and a latency smoother is applied to each path's hops.
 * Callers run SmoothLatency and SmoothPacketLoss on the same path collection; the two steps share
 * no state here.
 */
using System.Collections.Generic;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;
using ValteMex.NetPath.Probing.Common.Smoothing.Latency;
using ValteMex.NetPath.Probing.Common.Smoothing.PacketLoss;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Probing.Common.Smoothing
{
    public class Smoother : ISmoother
    {
        private static readonly Log Log = new Log();

        private readonly IPacketLossSmoothing packetLossSmoother;
        private readonly LatencySmoother latencySmoother;

        public Smoother(SmoothingType smoothingType)
        {
            packetLossSmoother = GetPacketLossSmoother(smoothingType);
            latencySmoother = new LatencySmoother();
        }

        /// <summary>
        /// Values not listed fall back to PathBasedBackwardSmoother with a warning instead of
        /// throwing.
        /// </summary>
        private IPacketLossSmoothing GetPacketLossSmoother(SmoothingType smoothingType)
        {
            Log.Debug($"Getting {smoothingType} Packet Loss Smoother");

            switch (smoothingType)
            {
                case SmoothingType.VersionOne:
                    return new VersionOneSmoother();
                case SmoothingType.Backward:
                    return new BackwardSmoother();
                case SmoothingType.PathBasedBackward:
                    return new PathBasedBackwardSmoother();
            }

            Log.Warn($"Unsupported SmoothingType {smoothingType}. Using default {SmoothingType.PathBasedBackward}");
            return new PathBasedBackwardSmoother();
        }

        public void SmoothLatency(IEnumerable<IPathResult> pathResults)
        {
            // Each path's hop list goes to the same latency smoother, one path at a time.
            foreach(var pathResult in pathResults)
            {
                latencySmoother.SmoothResponseTimes(pathResult.Hops);
            }
        }

        public void SmoothPacketLoss(IEnumerable<IPathResult> pathResults, ITestResult testResult = null)
        {
            packetLossSmoother.SmoothEndPointPacketLoss(pathResults, testResult);
        }

        /// <summary>
        /// Reports the strategy actually in use, so after a fallback it reads PathBasedBackward
        /// rather than the requested type.
        /// </summary>
        public SmoothingType SmoothingType => packetLossSmoother.SmoothingType;
    }
}
