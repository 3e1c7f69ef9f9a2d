/*
 * Marks a named block in the log. Construction pushes the name onto the thread's NDC stack and
 * logs an entry line. Disposal logs an exit line and pops the name.
 */
using System;
using log4net;

namespace ValteMex.Orion.NetPath.Logging {
    internal class LogBlock : IDisposable
    {
        public LogBlock(Log log, string blockName)
        {
            this.log = log;
            this.blockName = blockName;

            this.threadContextStackPopper = log4net.ThreadContext.Stacks["NDC"].Push(blockName);

            // Doubled braces print a literal brace, e.g. "{ Load entered".
            this.log.DebugFormat("{{ {0} entered", this.blockName);
        }

        public void Dispose()
        {
            // Cleared after the first disposal, so later Dispose calls neither log nor pop again.
            if (this.threadContextStackPopper != null)
            {
                this.log.DebugFormat("}} {0} exited", this.blockName);

                this.threadContextStackPopper.Dispose();
                this.threadContextStackPopper = null;
            }
        }

        private readonly string blockName;
        private readonly Log log;
        private IDisposable threadContextStackPopper;
    }
}
