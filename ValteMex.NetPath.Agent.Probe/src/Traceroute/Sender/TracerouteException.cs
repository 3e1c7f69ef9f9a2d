/*
 * A custom exception type whose three constructors pass their message and inner cause straight to
 * Exception.
 */
using System;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Sender
{
    public class TracerouteException : Exception
    {
        public TracerouteException() : base() { }

        public TracerouteException(string message) : base(message) { }

        /// <summary>
        /// Keeping the caught exception as InnerException preserves the original cause and its
        /// stack trace.
        /// </summary>
        public TracerouteException(string message, Exception inner) : base(message, inner) { }
    }
}
