/*
 * Smooths per-hop round-trip times in place in two passes over one shared list of mutable
 * wrappers. First, each run of MPLS-labelled hops, together with the hop just before it, is
 * redrawn as a straight line from its lower end value to its higher one, and the results are
 * copied back to the hops. Then every hop with an IP address goes through a simple smoothing
 * provider and is written back again. ResponseTime supplies the nullable long arithmetic and
 * ordering that the linear provider uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing;
using ValteMex.NetPath.Probe.Contract.Smoothing.Latency;
using Log = ValteMex.Orion.NetPath.Logging.Log;

namespace ValteMex.NetPath.Probing.Common.Smoothing.Latency
{
    public class LatencySmoother
    {
        private static readonly Log Log = new Log();

        /// <summary>
        /// Results are written back through a cast to the concrete HopResult, so any touched hop of
        /// another IHopResult type throws InvalidCastException.
        /// </summary>
        public void SmoothResponseTimes(IEnumerable<IHopResult> hopResults)
        {
            if (Settings.Instance.DisableRttSmoothing)
            {
                Log.Info("DisableRttSmoothing flag is set to true. Disable latency smoothing");
                return;
            }

            // ToList fixes one wrapper per hop, so the second pass starts from values the first
            // pass already changed.
            var hopMap = hopResults.Select(x => new ResultsMap
            {
                HopResult = x,
                ResponseTime = new ResponseTime(x.ResponseTime)
            }).ToList();

            var linearRttSmooth = new LinearLatencySmoothingProvider();
            List<ResultsMap> mplsGroup = new List<ResultsMap>();
            for (int i = 0, up = hopMap.Count; i < up; ++i)
            {
                if (hopMap[i].HopResult.MplsLabel != null)
                {
                    // When a labelled run starts, the hop just before it joins the group as the
                    // run's starting anchor.
                    if (i > 0 && mplsGroup.Count == 0 && hopMap[i - 1].ResponseTime != null)
                    {
                        mplsGroup.Add(hopMap[i - 1]);
                    }

                    mplsGroup.Add(hopMap[i]);
                }
                else
                {
                    // The unlabelled hop that closes a run is not added to it, and a run still
                    // open when the list ends is left unsmoothed.
                    if (mplsGroup.Count > 2)
                    {
                        linearRttSmooth.SmoothData(mplsGroup.Select(x => x.ResponseTime));

                        foreach (var item in mplsGroup)
                        {
                            ((HopResult)item.HopResult).ResponseTime = item.ResponseTime.Metric;
                        }
                    }

                    mplsGroup.Clear();
                }
            }

            var simpleRttSmooth = new SimpleLatencySmoothingProvider();
            // Hops with a null IpAddr skip this pass and keep their first-pass values.
            var visibleHopRtts = hopMap.Where(x => x.HopResult.IpAddr != null).ToList();
            simpleRttSmooth.SmoothData(visibleHopRtts.Select(y => y.ResponseTime));
            foreach (var item in visibleHopRtts)
            {
                ((HopResult)item.HopResult).ResponseTime = item.ResponseTime.Metric;
            }
        }

        internal class ResultsMap
        {
            internal IHopResult HopResult { get; set; }
            internal ResponseTime ResponseTime { get; set; }
        }
    }

    internal class LinearLatencySmoothingProvider : ILatencySmoothingProvider
    {
        /// <summary>
        /// Overwrites known values with an even ramp from the first to the last. For example, 10,
        /// 50, 5, 40 becomes 10, 20, 30, 40.
        /// </summary>
        public void SmoothData(IEnumerable<IHopMetric<long?>> list)
        {
            var nonNullList = list.Where(x => x.Metric != null).ToList();
            if (nonNullList.Count <= 2)
            {
                return;
            }

            var start = nonNullList[0];
            var end = nonNullList[nonNullList.Count - 1];
            // Swapping the end values makes the ramp always rise from first to last. For example,
            // 40, 5, 10 becomes 10, 25, 40.
            if (start.CompareTo(end) > 0)
            {
                //swap values for Min and Max
                var temp = start.Metric;
                start.Metric = end.Metric;
                end.Metric = temp;
            }

            // The step uses integer division and truncates: ends 10 and 41 over four values give a
            // step of 10.
            var mean = end
                .Substract(start)
                .Divide(nonNullList.Count - 1);

            // Each value except the last becomes its predecessor plus the step, chaining through
            // Aggregate's returned object. The last value keeps the end value, so truncation
            // leaves any remainder on the final gap.
            nonNullList.Take(nonNullList.Count - 1).Aggregate((x, y) =>
            {
                y.Metric = x.Add(mean).Metric;
                return y;
            });
        }
    }

    internal class ResponseTime : IHopMetric<long?>, IComparable<IHopMetric<long?>>
    {
        public ResponseTime(long? responseTime)
        {
            Metric = responseTime;
        }

        public int CompareTo(IHopMetric<long?> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // A null Metric orders below every value.
            return Nullable.Compare(Metric, other.Metric);
        }

        public long? Metric { get; set; }

        public IHopMetric<long?> Add(IHopMetric<long?> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // A null on either side gives a null result, following lifted nullable arithmetic.
            return new ResponseTime(Metric + other.Metric);
        }

        public IHopMetric<long?> Substract(IHopMetric<long?> other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            return new ResponseTime(Metric - other.Metric);
        }

        public IHopMetric<long?> Divide(int count)
        {
            // The linear provider passes at least 2 here, because it needs three known values.
            if (count <= 1)
            {
                throw new ArgumentException("count cannot be less than 1");
            }

            return new ResponseTime(Metric / count);
        }
    }
}
