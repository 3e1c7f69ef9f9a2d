/*
 * Summarizes one test against a target and port: start time, completion ratio, unique edge and
 * path counts, and packet totals. Only the packet counts and ConnectionBased can be set.
 */
using System;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public interface ITestResult
    {
        DateTime UtcStartTime { get; }
        string Target { get;  }
        int Port { get;  }
        float CompletionRatio { get;  }
        int UniqueEdgeCount { get;  }
        int UniquePathCount { get;  }
        int SentPackets { get; set; }
        int LostPackets { get; set; }
        bool ConnectionBased { get; set; }
    }
}
