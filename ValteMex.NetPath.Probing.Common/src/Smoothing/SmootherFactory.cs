/*
 * Offers one shared factory, reachable only through Instance because its constructor is private.
 * It builds a new Smoother on each call, with the PathBasedBackward packet-loss strategy as the
 * default.
 */
using ValteMex.NetPath.Probe.Contract.Smoothing;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;

namespace ValteMex.NetPath.Probing.Common.Smoothing
{
    public class SmootherFactory : ISmootherFactory
    {
        private SmootherFactory() { }

        public ISmoother CreateSmoother(SmoothingType smoothingType = SmoothingType.PathBasedBackward)
        {
            return new Smoother(smoothingType);
        }

        public static SmootherFactory Instance { get; } = new SmootherFactory();
    }
}
