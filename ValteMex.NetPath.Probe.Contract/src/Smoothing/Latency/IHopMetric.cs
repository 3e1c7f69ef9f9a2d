/*
 * Wraps a comparable hop value with division, addition and subtraction that each return a metric,
 * which is enough to compute averages.
 */
using System;

namespace ValteMex.NetPath.Probe.Contract.Smoothing.Latency
{
    public interface IHopMetric<T> : IComparable<IHopMetric<T>>
    {
        T Metric { get; set; }

        IHopMetric<T> Divide(int count);
        IHopMetric<T> Add(IHopMetric<T> value);
        IHopMetric<T> Substract(IHopMetric<T> value);
    }
}
