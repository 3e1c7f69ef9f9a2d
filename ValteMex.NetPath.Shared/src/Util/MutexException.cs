using System;

namespace ValteMex.NetPath.Shared.Util
{
    /// <summary>
    /// Raised when the capture mutex could not be taken in time.
    /// </summary>
    public class MutexException : Exception
    {
        public MutexException(string message) : base(message)
        {
        }
    }
}
