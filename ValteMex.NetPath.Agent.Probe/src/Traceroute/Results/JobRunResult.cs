/*
 * Presents a finished traceroute job as a run result; the test result and capture file name are
 * read from the job on every access rather than copied.
 */
using System;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results
{
    internal class JobRunResult: IJobRunResult
    {
        private readonly ITracerouteJob job;

        public JobRunResult(ITracerouteJob job)
        {
            if (job == null)
                throw new ArgumentNullException("job");
            this.job = job;

            // A job without a test result is still accepted; the connection-based flag is then not
            // recorded anywhere.
            if (this.job.TestResult != null)
            {
                // Store whether or not this was a connection-based test in the result.
                this.job.TestResult.ConnectionBased = this.job.UsedConnectionBased;
            }
        }

        public ITestResult TestResult
        {
            get { return job.TestResult; }
        }

        public string PcapFileName
        {
            get { return job.PcapFileName; }
        }
    }
}
