/*
 * Estimates what share of the paths to one endpoint the traceroute runs have found, as a percent
 * range, using mark-recapture counts from recent runs. CalculateCompletionRatio turns the new
 * results into MrmCounts, appends them to a snapshot of this instance's history, keeps the newest
 * SlidingWindowSize entries and passes them to EstimateCompletionRatio with edge counting on.
 * UpdateCachedResults adds runs to the history separately. The history list belongs to each
 * instance, but the reader-writer lock that guards it is static, so every instance shares it.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    using ValteMex.Orion.NetPath.Logging;
    using ValteMex.NetPath.Shared.ErrorCodes;

    internal class SchumacherEschmeyerEstimator : CompletionEstimatorBase
    {
        /// <summary>
        /// Number of most recent runs passed to the estimator, and the most entries the history
        /// keeps.
        /// </summary>
        private const int SlidingWindowSize = 4;

        private static readonly Log Logger = new Log();
        /// <summary>
        /// Static, so all estimators contend on it; every acquire attempt gives up after 10 ms.
        /// </summary>
        private static readonly ReaderWriterLockSlim MrmCacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Oldest run first; UpdateCachedResults trims it back to SlidingWindowSize.
        /// </summary>
        private readonly List<TraceResultsCacheBase.MrmCounts> historicalMrmCounts = new List<TraceResultsCacheBase.MrmCounts>();

        public SchumacherEschmeyerEstimator(string endpointId) : base(endpointId, EstimationAlgorithmType.SchumacherEschmeyer)
        {
        }

        public override PercentRange CalculateCompletionRatio(TraceResults results)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            if (!results.EndpointId.Equals(this.EndpointId))
            {
                throw new ArgumentException($"TraceResults endpoint {results.EndpointId} do not match with estimator endpoint {this.EndpointId}");
            }

            if (results.IsEmpty() || UniquePaths.IsEmpty || UniqueEdges.IsEmpty)
            {
                return PercentRange.ZeroRange;
            }

            var mrmCounts = this.ConvertToMrmCounts(results);
            // GetCachedResults returns a copy, so adding the current run here leaves the history
            // unchanged; a null copy (lock timeout or error) means the current run is the only
            // sample.
            var cachedResults = this.GetCachedResults() ?? new List<TraceResultsCacheBase.MrmCounts>();
            cachedResults.Add(mrmCounts);
            
            // Example: 4 cached runs plus the current one give 5, and Skip(1) keeps the newest 4
            // with the current run last.
            var resultList = (cachedResults.Count <= SlidingWindowSize ? cachedResults : cachedResults.Skip(cachedResults.Count - SlidingWindowSize)).ToList();
            var completionRatio = this.EstimateCompletionRatio(resultList, true);

            stopwatch.Stop();

            Logger.InfoFormat("CompletionRatioBasedOnEdges:{0} for EndPoint: {1} using Algorithm: {2} took {3} ms", completionRatio, results.EndpointId, AlgorithmType, stopwatch.ElapsedMilliseconds);

            if (Logger.IsDebugEnabled)
            {
                // Logs every combined entry, including one dropped from the window.
                foreach (var cachedResult in cachedResults)
                {
                    Logger.DebugFormat(cachedResult.ToString());
                }
            }

            return completionRatio;
        }
        
        /// <summary>
        /// True only for two or more samples where each sample after the first has exactly one
        /// marked, recaptured and captured path; it reads path counts even when edges are being
        /// estimated.
        /// </summary>
        private bool HasSinglePath(List<TraceResultsCacheBase.MrmCounts> mrmCountList)
        {
            if (mrmCountList.Count < 2)
            {
                return false;
            }

            const int pathsPerRun = 1;
            return mrmCountList.Skip(1).All(x => x.NumOfMarkedUniquePaths == pathsPerRun && x.NumOfRecapturedUniquePaths == pathsPerRun && x.NumOfCapturedUniquePaths == pathsPerRun);
        }

        private PercentRange EstimateCompletionRatio(List<TraceResultsCacheBase.MrmCounts> mrmCountList, bool useEdge)
        {
            // With fewer than three samples there are too few degrees of freedom, so only the
            // latest sample goes to the Chapman estimate.
            if (mrmCountList.Count < 3)
            {
                Logger.InfoFormat("Too less data... using Chapman Estimator.");
                return this.CalculateChapmanCompletionRatio(mrmCountList.Last());
            }

            if (this.HasSinglePath(mrmCountList))
            {
                return new PercentRange(100, 100);
            }

            // Sum over samples of captured count times marked count squared; edge counts are the
            // totals of each dictionary's values.
            double SigmaRd2Cd = useEdge ? mrmCountList.Sum(x => x.NumOfCapturedUniqueEdges.Sum(k => k.Value) * Math.Pow(x.NumOfMarkedUniqueEdges.Sum(k => k.Value), 2)) : mrmCountList.Sum(x => x.NumOfCapturedUniquePaths * Math.Pow(x.NumOfMarkedUniquePaths, 2));
            // Sum over samples of recaptured times marked; a zero in either sum below would divide
            // by zero.
            int SigmaRdMd = useEdge ? mrmCountList.Sum(x => x.NumOfRecapturedUniqueEdges.Sum(k => k.Value) * x.NumOfMarkedUniqueEdges.Sum(k => k.Value)) : mrmCountList.Sum(x => x.NumOfRecapturedUniquePaths * x.NumOfMarkedUniquePaths);
            if (SigmaRdMd <= 0 || SigmaRd2Cd <= 0)
            {
                Logger.Info("Failed to calculate completion ratio due to no recaptured edges.");
                return PercentRange.ZeroRange;
            }

            // Point estimate of the total number of objects. Example: three samples each with
            // captured 10, marked 8, recaptured 6 give 1920 / 144 ≈ 13.33.
            double d = SigmaRd2Cd / SigmaRdMd;
            // Sum of recaptured squared over captured; a sample with zero captured and zero
            // recaptured yields 0/0, which is NaN.
            double rd2Cd = mrmCountList.Sum(x => Math.Pow(useEdge ? x.NumOfRecapturedUniqueEdges.Sum(k => k.Value) : x.NumOfRecapturedUniquePaths, 2) / (useEdge ? x.NumOfCapturedUniqueEdges.Sum(k => k.Value) : x.NumOfCapturedUniquePaths));

            if (double.IsNaN(rd2Cd))
            {
                Logger.Info("Failed to calculate completion ratio due to no recaptured edges.");
                return PercentRange.ZeroRange;
            }
            
            double SigmaRdMd2 = Math.Pow(mrmCountList.Sum(x => useEdge ? x.NumOfRecapturedUniqueEdges.Sum(k => k.Value) * x.NumOfMarkedUniqueEdges.Sum(k => k.Value) : x.NumOfRecapturedUniquePaths * x.NumOfMarkedUniquePaths), 2);
            double rdMd2CdMd2 = SigmaRdMd2 / SigmaRd2Cd;
            // Residual used for the variance. In the example above 10.8 − 20736/1920 = 0, so it is
            // clamped below.
            double deltaRd2Cd = rd2Cd - rdMd2CdMd2;
            if (deltaRd2Cd <= 0)
            {
                Logger.InfoFormat("Calculation encounter fault state due to rd2Cd: {0} <= rdMd2CdMd2: {1}. Forced deltaRd2Cd to 0.01.", rd2Cd, rdMd2CdMd2);
                // Keeps the square roots real and the interval wider than zero.
                deltaRd2Cd = 0.01;
            }

            // Student t value for n − 1 degrees of freedom, from the base class.
            var studentT = GetStudentTValue(mrmCountList.Count - 1);
            // Half-width of the interval around d.
            var standardError = studentT * Math.Sqrt(Math.Pow(d, 3) * deltaRd2Cd / ((mrmCountList.Count - 1) * SigmaRdMd));       
            // Half-width of the interval around 1/d.
            var standardErrorReciprocal = studentT * Math.Sqrt(deltaRd2Cd / ((mrmCountList.Count - 1) * SigmaRd2Cd));
            var estimatedTotalSizeLowerBoundUsingMle = 1 / (1 / d + standardErrorReciprocal);
            // Goes negative or infinite when 1/d is at or below standardErrorReciprocal.
            var estimatedTotalSizeUpperBoundUsingMle = 1 / (1 / d - standardErrorReciprocal);
            // At least one object must exist, so the lower bound never drops below 1.
            var estimatedTotalSizeLowerBound = Math.Max(d - standardError, 1);
            var estimatedTotalSizeUpperBound = d + standardError;
            // Objects seen so far: those marked before the last run plus those first captured in
            // it.
            var totalCapturedObjects = useEdge ? mrmCountList.Last().NumOfMarkedUniqueEdges.Sum(k => k.Value) + mrmCountList.Last().NumOfCapturedNewUniqueEdges.Sum(k => k.Value) : mrmCountList.Last().NumOfMarkedUniquePaths + mrmCountList.Last().NumOfCapturedNewUniquePaths;
            // The bounds from the 1/d interval replace the symmetric ones only when both upper
            // bounds are positive, the symmetric upper bound is below the observed count, and the
            // 1/d upper bound is the larger.
            if (estimatedTotalSizeUpperBoundUsingMle > 0 && estimatedTotalSizeUpperBound > 0 && estimatedTotalSizeUpperBound < totalCapturedObjects && estimatedTotalSizeUpperBoundUsingMle > estimatedTotalSizeUpperBound)
            {
                estimatedTotalSizeLowerBound = Math.Max(estimatedTotalSizeLowerBoundUsingMle, 1);
                estimatedTotalSizeUpperBound = estimatedTotalSizeUpperBoundUsingMle;
            }
            
            if (estimatedTotalSizeUpperBound <= 0)
            {
                Logger.Warn($"Estimated total size is too low - EstimatedTotalSizeLowerBound: {estimatedTotalSizeLowerBound}, EstimatedTotalSizeUpperBound: {estimatedTotalSizeUpperBound}",
                    ErrCode.From(Codes.Probe.SchumacherEschmeyerEstimatedTotalSizeIsTooLow));
                return PercentRange.ZeroRange;
            }

            Logger.InfoFormat("StudentT: {0}, StandardError: {1}, StandardErrorReciprocal: {2}", studentT, standardError, standardErrorReciprocal);
            Logger.InfoFormat("EstimatedTotalSizeLowerBound: {0}, EstimatedTotalSizeUpperBound: {1}, TotalCapturedObjects: {2}", estimatedTotalSizeLowerBound, estimatedTotalSizeUpperBound, totalCapturedObjects);
            // The upper size bound gives the lower percentage. Nothing caps the result at 100:
            // observed 12 with bounds 10 to 15 gives 80 to 120.
            return new PercentRange((float)(100 * totalCapturedObjects / estimatedTotalSizeUpperBound), (float)(100 * totalCapturedObjects / estimatedTotalSizeLowerBound));
        }

        /// <summary>
        /// If the write lock is not taken within 10 ms the run is dropped without a log entry.
        /// </summary>
        protected override void UpdateCachedResults(TraceResults traceResults)
        {
            var mrmResult = this.ConvertToMrmCounts(traceResults);
            try
            {
                if (MrmCacheLock.TryEnterWriteLock(10))
                {
                    this.historicalMrmCounts.Add(mrmResult);
                    // Only the latest SlidingWindowSize runs are ever used.
                    if (this.historicalMrmCounts.Count > SlidingWindowSize)
                        this.historicalMrmCounts.RemoveAt(0);
                }
            }
            catch
            {
                Logger.Error("Encounter errors when updating Mrm Cache for Endpoint " + this.EndpointId, ErrCode.From(Codes.Probe.SchumacherEstimatorEncounteredErrorsWhenUpdatingMrmCache));
            }
            finally
            {
                // TryEnterWriteLock can fail, so the lock is released only if it was actually
                // taken.
                if (MrmCacheLock.IsWriteLockHeld)
                {
                    MrmCacheLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns a copy so callers can change it after the read lock is released; returns null on
        /// timeout or on an exception.
        /// </summary>
        private List<TraceResultsCacheBase.MrmCounts> GetCachedResults()
        {
            try
            {
                if (MrmCacheLock.TryEnterReadLock(10))
                {
                    return new List<TraceResultsCacheBase.MrmCounts>(this.historicalMrmCounts);
                }
            }
            catch
            {
                Logger.Error("Encounter errors when retrieving Mrm Cache for Endpoint " + this.EndpointId, ErrCode.From(Codes.Probe.SchumacherEstimatorEncounteredErrorsWhenRetrievingMrmCache));
            }
            finally
            {
                if (MrmCacheLock.IsReadLockHeld)
                {
                    MrmCacheLock.ExitReadLock();
                }
            }

            return null;
        }
    }
}
