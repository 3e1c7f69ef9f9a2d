/*
 * Awaits the response of a WebRequest while letting a CancellationToken abort it. On cancellation,
 * a WebException is turned into an OperationCanceledException, and a response that arrives anyway
 * is disposed.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal class WebResponseWrapper : IWebResponseWrapper
    {
        public static readonly WebResponseWrapper Default = new WebResponseWrapper();

        private WebResponseWrapper()
        {
        }

        public async Task<WebResponse> GetResponseAsync(WebRequest request, CancellationToken ct)
        {
            // Abort runs on the cancelling thread without posting to a synchronization context;
            // disposing the registration at the end keeps a later cancel from aborting the
            // finished request.
            using (ct.Register(request.Abort, useSynchronizationContext: false))
            {
                try
                {
                    var result = await request.GetResponseAsync();
                    // Covers cancellation that arrives just as the response completes; the response
                    // is then disposed.
                    if (ct.IsCancellationRequested)
                    {
                        result.Dispose();
                        ct.ThrowIfCancellationRequested();
                    }

                    return result;
                }
                catch (WebException e)
                {
                    // Aborting surfaces as WebException; when the token was cancelled it becomes
                    // OperationCanceledException with the original as inner exception, otherwise
                    // it is rethrown unchanged.
                    if (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(e.Message, e, ct);
                    }

                    throw;
                }
            }
        }
    }
}
