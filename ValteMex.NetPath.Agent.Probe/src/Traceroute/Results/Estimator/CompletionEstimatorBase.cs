/*
 * Turns mark-recapture counts into a percent range for how much of an endpoint's network has been
 * seen. CalculateChapmanCompletionRatio derives Chapman estimates of unique paths and edges. It
 * gets a margin from CalculateChapmanStandardErrors, built on a two-sided 95% Student t value, and
 * divides the captured edge total by the estimate plus and minus that margin. PercentRange clamps
 * the resulting bounds to 0..100.
 */
using System;
using System.Linq;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Shared.ErrorCodes;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    public class PercentRange
    {
        private static readonly Log Logger = new Log();

        public PercentRange(float lowerBound, float upperBound)
        {
            // NaN or an inverted pair is logged and the bounds are left unset, so both keep the
            // float default of 0, the same as ZeroRange.
            if (lowerBound > upperBound || float.IsNaN(lowerBound) || float.IsNaN(upperBound))
            {
                Logger.Error(string.Format("PercentRange is out of range: (lowerBound: {0}, upperBound {1}). Set the range to Zero", lowerBound, upperBound), ErrCode.From(Codes.Probe.CompletionEstimatorHasPercentRangeOutOfRange));
                return;
            }

            LowerBound = lowerBound;
            // Each bound is clamped on its own into 0..100, after the order check, so (-5, 120)
            // becomes (0, 100).
            if (lowerBound > 100f || lowerBound < 0.0f)
            {
                Logger.InfoFormat("LowerBound is out of range {0}, apply auto adjustment ...", lowerBound);
                LowerBound = Math.Max(Math.Min(lowerBound, 100f), 0f);
            }

            UpperBound = upperBound;
            if (upperBound > 100f || upperBound < 0.0f)
            {
                Logger.InfoFormat("UpperBound is out of range {0}, apply auto adjustment ...", upperBound);
                UpperBound = Math.Max(Math.Min(upperBound, 100f), 0f);
            }
        }

        public float UpperBound { get; }
        public float LowerBound { get; }

        public override string ToString()
        {
            return string.Format("({0}, {1})", LowerBound, UpperBound);
        }

        public static readonly PercentRange ZeroRange = new PercentRange(0f, 0f);
    }

    abstract class CompletionEstimatorBase : TraceResultsCacheBase, ICompletionEstimator
    {
        public abstract PercentRange CalculateCompletionRatio(TraceResults results);
        public string EndpointId { get; }

        public EstimationAlgorithmType AlgorithmType { get; }

        private static readonly Log Logger = new Log();

        protected CompletionEstimatorBase(string endpointId, EstimationAlgorithmType algorithmType)
        {
            EndpointId = endpointId;
            AlgorithmType = algorithmType;
        }

        // Returns the confidence coefficient of t- distribution
        protected static double GetStudentTValue(int degreeOfFreedom)
        {
            // Below one degree of freedom there is no t distribution to search, so the value the
            // root search yields for one degree of freedom is returned instead.
            if (degreeOfFreedom < 1)
            {
                Logger.Warn("GetStudentTValue: Degree of freedom is less than 1!", ErrCode.From(Codes.Probe.CompletionEstimatorDegreeOfFreedomIsLessTheOne));
                return 12.706;
            }

            // Solves CDF(x) = 0.975 for a standard t distribution by root finding on [-800, 800],
            // with 1e-8 accuracy and at most 100 iterations, giving the two-sided 95% critical
            // value, about 2.11 for 17 degrees of freedom.
            return MathNet.Numerics.FindRoots.OfFunction(x => MathNet.Numerics.Distributions.StudentT.CDF(0, 1, degreeOfFreedom, x) - 0.975, -800, 800, 1e-08, 100);
        }

        internal PercentRange CalculateChapmanCompletionRatio(MrmCounts mrmCounts)
        {
            // Chapman estimate (M+1)(C+1)/(R+1)-1 in integer division; with M=5, C=4, R=2 paths it
            // gives 6*5/3-1 = 9.
            int estimatedPaths = (mrmCounts.NumOfMarkedUniquePaths +1) * (mrmCounts.NumOfCapturedUniquePaths + 1) / (mrmCounts.NumOfRecapturedUniquePaths +1) - 1;
            if (estimatedPaths <= 0)
            {
                Logger.Info("Failed to calculate completion ratio due to zero estimated paths.");
                return PercentRange.ZeroRange;
            }

            var pathCompletionRatio = 100f * mrmCounts.NumOfCapturedUniquePaths / estimatedPaths;

            int sCapturedEdges = mrmCounts.NumOfCapturedUniqueEdges.Sum(x=>x.Value);
            int sRecapturedEdges = mrmCounts.NumOfRecapturedUniqueEdges.Sum(x => x.Value);

            // For example M=20, C=18, R=10 gives 21*19/11-1 = 35 in integer division.
            var estimatedEdges = (mrmCounts.NumOfMarkedUniqueEdges.Sum(x => x.Value) + 1) *
                                  (sCapturedEdges + 1) / (sRecapturedEdges + 1) - 1;

            if (estimatedEdges <= 0)
            {
                Logger.Info("Failed to calculate completion ratio due to zero estimated edges.");
                return PercentRange.ZeroRange;
            }

            // calculate the bounds
            var standardErrors = CalculateChapmanStandardErrors(mrmCounts);
            // With the figures above, 18 captured edges, an estimate of 35 and a margin near 9.9
            // give about (40.1, 71.7). If the margin reaches the estimate, the upper divisor is
            // zero or negative, and PercentRange then clamps infinity to 100 or falls back to zero
            // for an inverted pair.
            var edgeCompletionBounds = new PercentRange((float)(100f * sCapturedEdges / (estimatedEdges + standardErrors)),
                (float)(100f * sCapturedEdges / (estimatedEdges - standardErrors)));

            Logger.InfoFormat("Algorithm: {0} for EndPoint: {1} - CompletionRatioBasedOnPaths:{2}%;  CompletionRatioBasedOnEdges:{3}%\n\r", AlgorithmType, EndpointId, pathCompletionRatio, edgeCompletionBounds);

            Logger.DebugFormat(mrmCounts.ToString());
            
            return edgeCompletionBounds;
        }

        /// <summary>
        /// calculating the Chapman standard errors.
        /// </summary>
        protected double CalculateChapmanStandardErrors(MrmCounts mrmCounts)
        {
            var marked = mrmCounts.NumOfMarkedUniqueEdges.Sum(x=>x.Value);
            var captured = mrmCounts.NumOfCapturedUniqueEdges.Sum(x => x.Value);
            var recaptured = mrmCounts.NumOfRecapturedUniqueEdges.Sum(x => x.Value);
            // (M-R)(C-R) goes negative when recaptures exceed marks or captures; it is then logged
            // and forced to 1 so the square root stays real.
            var multi =  (double)(marked - recaptured) * (captured - recaptured);
            if(multi < 0)
            {
                Logger.Error(string.Format("MarkedEdges {0}, CapturedEdges {1}, RecapturedEdges {2}, ", marked, captured, recaptured), ErrCode.From(Codes.Probe.ChapmanStandardErrorshasMultiFactorLowerThanZero));
                multi = 1;
            }

            // Margin = t(C-1) * sqrt((M+1)(C+1)(M-R)(C-R) / ((R+1)^2 (R+2))); for M=20, C=18, R=10
            // that is about 2.11 * sqrt(31920/1452) ≈ 2.11 * 4.69 ≈ 9.9.
            return GetStudentTValue(captured -1) * 
                Math.Sqrt((marked + 1) * (captured + 1) * multi / 
                          (Math.Pow((recaptured + 1), 2)* (recaptured + 2)));
        }
    }
}
