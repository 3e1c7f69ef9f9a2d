using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;
using ValteMex.NetPath.Probing.Common.Smoothing.PacketLoss;
using System;
using System.Collections.Generic;
using System.Linq;
using Log = ValteMex.Orion.NetPath.Logging.Log;
using ValteMex.NetPath.Shared.Extensions;

namespace ValteMex.NetPath.Probing.Common.Smoothing.PacketLoss
{
    /// <summary>
    /// Older smoother driven by how many endpoint packets were lost on the first probing round
    /// across all paths.
    /// </summary>
    internal class VersionOneSmoother : IPacketLossSmoothing
    {
        private static readonly Log Log = new Log();

        public SmoothingType SmoothingType => SmoothingType.VersionOne;

        public void SmoothEndPointPacketLoss(IEnumerable<IPathResult> pathResults, ITestResult testResult = null)
        {
            if (!Settings.Instance.EnablePacketLossSmoothing)
            {
                Log.Info("EnablePacketLossSmoothing flag is set to false. Disable packet loss smoothing");
                return;
            }

            // Avoids a second enumeration when the input is already an array.
            var paths = pathResults as IPathResult[] ?? pathResults.ToArray();
            if (paths.IsNullOrEmpty())
            {
                Log.Debug("Skipping packet loss smoothing due to empty paths");
                return;
            }

            var endpointPacketsAtFirstRound = paths.Sum(p => p.EndpointPacketsAtFirstRound?.LostPackets ?? 0);
            var lastReach = 0;
            var maxPaths = 0;
            //if there was reach at fist round all packets were lost
            //consider it as false positive and change lost packet to 0 
            if (endpointPacketsAtFirstRound == 0)
            {
                foreach (var path in paths.Where(path => path.EndpointReached))
                {
                    // Filled first, so the final hop's reset to zero below is kept.
                    FillSmoothedLostPacketsWithLostPackets(path);

                    // Final hops that are not HopResult are not changed, and maxPaths only counts
                    // those that are.
                    var lastHop = path.Hops.LastOrDefault() as HopResult;
                    if (lastHop != null)
                    {
                        lastHop.SmoothedLostPackets = 0;
                        maxPaths++;
                    }
                }

                int oldTestResultLostPackets = 0;
                if (testResult != null)
                {
                    oldTestResultLostPackets = testResult.LostPackets;
                    testResult.LostPackets = 0;
                }

                Log.DebugFormat("Endpoint: {0} - Reset {1} lost packets to zero for {2} paths out of {3} paths because the first probing packets always got responses",
                    testResult?.Target, oldTestResultLostPackets, maxPaths, paths.Length);

                return;
            }

            float newLostPacketsSum = 0;
            //If any reach into the target at first round of probing (i.e. a potential false positive) 
            //assume that actual loss is the percentage of lost packets we're seeing at first probing 
            //and adjust per hop and total loss
            var actualEndpointPathsReached = paths.Count(path => path.EndpointReached);
            // Assumes each path sends one first-round endpoint packet; for example 1 lost over 4
            // reached paths gives 25. This line only runs when there are first-round
            // losses; if no path reached the endpoint, the float division yields a non-finite
            // value rather than throwing.
            double estimatedLoss = (float)(endpointPacketsAtFirstRound * 100.0) / actualEndpointPathsReached;
            foreach (var path in paths.Where(path => path.EndpointReached))
            {
                // Filled first, so a final hop lowered to zero below is kept.
                FillSmoothedLostPacketsWithLostPackets(path);

                var lastHop = path.Hops.LastOrDefault() as HopResult;
                // Only final hops whose loss exceeds the estimate are lowered; the others keep
                // their loss.
                if (lastHop != null && lastHop.PacketLoss > estimatedLoss)
                {
                    lastReach += lastHop.LostPackets;
                    lastHop.SmoothedLostPackets = (float)Math.Round(estimatedLoss * lastHop.SentPackets / 100.0);
                    newLostPacketsSum += lastHop.SmoothedLostPackets;
                    maxPaths++;
                }
            }

            if (testResult != null)
            {
                // Replaces the old lost count of the changed hops with their new rounded counts.
                testResult.LostPackets += ((int)newLostPacketsSum - lastReach);
            }
            Log.DebugFormat("First path probing packet loss for endpoint: {0} is {1:f2}", testResult?.Target, estimatedLoss);
            Log.DebugFormat("Endpoint: {0} - Changed {1} lost packets to {2} for {3} paths out of {4} paths based on the first end point probing packet loss",
                testResult?.Target, lastReach, newLostPacketsSum, maxPaths, paths.Length);
        }

        /**
         * For all non-smoothed paths in logical tests SmoothedLostPackets have default value = 0
         * On UX side its necessary to sum smoothed loss only / some of the values will remain equal to 0
         */
        private static void FillSmoothedLostPacketsWithLostPackets(IPathResult path)
        {
            // Hops already smoothed above zero are kept; a hop deliberately set to zero is
            // refilled with its raw LostPackets.
            foreach (var hop in path.Hops)
            {
                if (hop.SmoothedLostPackets <= 0)
                {
                    hop.SmoothedLostPackets = hop.LostPackets;
                }
            }
        }
    }
}
