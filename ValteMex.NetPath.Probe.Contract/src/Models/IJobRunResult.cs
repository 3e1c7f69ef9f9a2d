namespace ValteMex.NetPath.Probe.Contract.Models
{
    /// <summary>
    /// Provide server test information for the job executor webapi methods to return to the probe.
    /// </summary>
    public interface IJobRunResult
    {
        /// <summary>
        /// The test summary sent back to the probe together with the capture file name.
        /// </summary>
        ITestResult TestResult {get;}

        string PcapFileName { get; }
    }
}
