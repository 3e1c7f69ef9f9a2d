/*
 * Creates a smoother of the requested type, defaulting to PathBasedBackward when none is given.
 */
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;

namespace ValteMex.NetPath.Probe.Contract.Smoothing
{
	public interface ISmootherFactory
	{
		ISmoother CreateSmoother(SmoothingType smoothingType = SmoothingType.PathBasedBackward);
	}
}
