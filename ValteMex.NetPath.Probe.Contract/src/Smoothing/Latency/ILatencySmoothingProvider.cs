/*
 * Smooths a sequence of nullable long hop metrics and returns nothing.
 */
using System.Collections.Generic;

namespace ValteMex.NetPath.Probe.Contract.Smoothing.Latency
{
    public interface ILatencySmoothingProvider
    {
        void SmoothData(IEnumerable<IHopMetric<long?>> list);
    }
}
