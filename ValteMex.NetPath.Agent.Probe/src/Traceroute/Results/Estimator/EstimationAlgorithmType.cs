/*
 * Selects one of two mark-recapture estimators for completion: Chapman or Schumacher–Eschmeyer.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    public enum EstimationAlgorithmType
    {
        Chapman = 0,
        SchumacherEschmeyer
    }
}
