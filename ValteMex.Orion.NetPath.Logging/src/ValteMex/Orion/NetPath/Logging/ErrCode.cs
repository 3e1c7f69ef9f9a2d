/*
 * An exception carrying an integer code and, optionally, an exception supplied with it. Both
 * constructors are private, so instances come only from the From factories. The supplied exception
 * is kept in ProvidedException, not passed to the base as InnerException. ToString shows just
 * these two.
 */
using System;

namespace ValteMex.Orion.NetPath.Logging {
    public sealed class ErrCode : Exception
    {
        private ErrCode(int code)
        {
            this.CodeNumber = code;
        }

        private ErrCode(int code, Exception exception)
        {
            this.CodeNumber = code;
            this.ProvidedException = exception;
        }

        public static ErrCode From(int code)
        {
            return new ErrCode(code);
        }

        public static ErrCode From(int code, Exception exception)
        {
            return new ErrCode(code, exception);
        }

        public override string ToString()
        {
            // The code, such as "ErrorCode: 42", followed by the provided exception if there is
            // one.
            if (ProvidedException != null)
            {
                return $"ErrorCode: {this.CodeNumber} {ProvidedException}";
            }
            return $"ErrorCode: {this.CodeNumber}";
        }

        /// <summary>
        /// Null when built from the code alone.
        /// </summary>
        public Exception ProvidedException { get; }

        public int CodeNumber { get; }
    }
}
