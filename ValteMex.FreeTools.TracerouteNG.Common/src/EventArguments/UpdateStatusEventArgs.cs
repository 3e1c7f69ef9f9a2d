/*
 * Payload of UpdateStatus: a message text and a StatusType, such as Progress or Error, that
 * classifies it.
 */
using System;
using ValteMex.FreeTools.TracerouteNG.Common.Enums;

namespace ValteMex.FreeTools.TracerouteNG.Common.EventArguments
{
    public class UpdateStatusEventArgs : EventArgs
    {
        public string Message { get; set; }
        public StatusType StatusType { get; set; }
    }
}
