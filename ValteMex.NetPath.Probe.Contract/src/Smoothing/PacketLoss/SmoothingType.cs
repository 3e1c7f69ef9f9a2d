/*
 * Names the smoothing algorithms; Unknown is zero, the default value.
 */
namespace ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss
{
    public enum SmoothingType
    {
        Unknown = 0,
        VersionOne,
        Backward,
        PathBasedBackward
    }
}
