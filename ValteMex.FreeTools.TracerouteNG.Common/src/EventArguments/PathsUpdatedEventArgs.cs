/*
 * Payload of PathsUpdated, giving how many paths exist and which one is current.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    public class PathsUpdatedEventArgs : EventArgs
    {
        public int TotalPaths { get; set; }
        public int CurrentPathsIndex { get; set; }
    }
}
