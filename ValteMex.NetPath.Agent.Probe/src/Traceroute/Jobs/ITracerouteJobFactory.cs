/*
 * Creates traceroute jobs: from an existing job, one for each endpoint of a job, from a job aimed
 * at another target IP and start time, from settings, or from an endpoint, port and sender. It
 * also creates failed jobs marked by whether DNS failed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal interface ITracerouteJobFactory
    {
        ITracerouteJob CreateTracerouteJob(ITracerouteJob job);

        List<ITracerouteJob> CreateJobsFromAllEndpoints(ITracerouteJob job);

        ITracerouteJob CreateTracerouteJob(ITracerouteJob job, IPAddress targetIp, DateTime? probeStartTime);

        ITracerouteJob CreateTracerouteJob(JobSettings jobSettings);

        ITracerouteJob CreateTracerouteJob(string endpoint, ushort port, ISenderSettings senderSettings, int jobTimeout, DateTime probeStartTime);

        ITracerouteJob CreateFailedJob(ITracerouteJob job, bool dnsFailed);
    }
}
