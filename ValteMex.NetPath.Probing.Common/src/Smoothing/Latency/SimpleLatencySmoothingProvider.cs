namespace ValteMex.NetPath.Probing.Common.Smoothing.Latency
{
    using ValteMex.NetPath.Probe.Contract;
    using ValteMex.NetPath.Probe.Contract.Smoothing.Latency;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Smoothes latency notes. perform back-prorogation for the closest available value
    /// </summary>
    internal class SimpleLatencySmoothingProvider : ILatencySmoothingProvider
    {
        public void SmoothData(IEnumerable<IHopMetric<long?>> list)
        {
            // Hops without a reading are skipped. The remaining hops run last to first, so each
            // later hop's value can flow back to the hop before it. DefaultIfEmpty gives Aggregate
            // a single null when no hop has a reading, so nothing is updated.
            list.Where(x => x.Metric != null).Reverse().DefaultIfEmpty().Aggregate(Update);
        }

        private static IHopMetric<long?> Update(IHopMetric<long?> n1, IHopMetric<long?> n2)
        {
            // When the hop further along compares lower, its metric is copied onto this hop. The
            // returned hop is passed on as the next comparison source.
            if (n1.CompareTo(n2) < 0)
            {
                n2.Metric = n1.Metric;
            }

            return n2;
        }
    }
}
