/*
 * Lets an int become an ErrCode through code.From(), which passes it on to ErrCode.From.
 */
using System;

namespace ValteMex.Orion.NetPath.Logging {
    public static class ErrCodeExtensions
    {
        public static ErrCode From(this int code) => ErrCode.From(code);

        public static ErrCode From(this int code, Exception exception) => ErrCode.From(code, exception);
    }
}
