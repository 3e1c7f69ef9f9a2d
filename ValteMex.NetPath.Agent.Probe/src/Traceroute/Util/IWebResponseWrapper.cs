using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    /// <summary>
    /// Gets a web response that a cancellation aborts.
    /// </summary>
    internal interface IWebResponseWrapper
    {
        Task<WebResponse> GetResponseAsync(WebRequest request, CancellationToken ct);
    }
}
