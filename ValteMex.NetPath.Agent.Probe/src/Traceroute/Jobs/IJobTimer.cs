/*
 * Starts, restarts, stops and queries a job timer, with elapsed time read in milliseconds or
 * microseconds.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Jobs
{
    public interface IJobTimer
    {
        void StartTimer();
        void RestartTimer();
        bool IsTimerRunning();
        void StopTimer();
        long GetElapsedMilliseconds();
        long GetElapsedMicroseconds();
    }
}
