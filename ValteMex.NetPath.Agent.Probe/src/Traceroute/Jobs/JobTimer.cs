/*
 * Wraps a Stopwatch so traceroute jobs can start, restart, stop and read elapsed time, never
 * reporting less than one millisecond.
 */
using System;
using System.Diagnostics;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    internal class JobTimer : IJobTimer
    {
        private readonly Stopwatch timer;

        public JobTimer()
        {
            timer = new Stopwatch();
        }

        public void StartTimer()
        {
            timer.Start();
        }

        public void RestartTimer()
        {
            timer.Restart();
        }

        public bool IsTimerRunning()
        {
            return timer.IsRunning;
        }

        public void StopTimer()
        {
            timer.Stop();
        }

        public long GetElapsedMilliseconds()
        {
            // Clamps to at least 1, so a job finishing within a millisecond reports 1 ms and
            // GetElapsedMicroseconds reports 1000.
            return Math.Max(timer.ElapsedMilliseconds, 1);
        }

        public long GetElapsedMicroseconds()
        {
            return 1000 * GetElapsedMilliseconds();
        }
    }
}
