/*
 * Shared by RunStarted and RunCompleted to tell which round of runs it is.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    public class RunEventArgs : EventArgs
    {
        public int RunNumber { get; set; }
    }
}
