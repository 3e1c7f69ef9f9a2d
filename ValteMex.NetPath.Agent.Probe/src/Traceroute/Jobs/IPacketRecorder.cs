/*
 * Records captured packets to a file named from a template, reports whether capturing has started,
 * and can remove its files; it is disposable.
 */
using System;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public interface IPacketRecorder : IDisposable
    {
        string FileName { get; set; }
        string FileNameTemplate { get; set; }
        string FullFilePath { get; }
        void StartRecording();
        bool CapturingStarted { get; }

        void RemoveFiles();
    }
}
