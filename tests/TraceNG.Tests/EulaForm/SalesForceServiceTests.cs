using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ValteMex.FreeTools.Common.EulaForm.OptIn;
using ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce;
using Xunit;
using UserOptIn = ValteMex.FreeTools.Common.EulaForm.Model.OptIn;

namespace TraceNG.Tests.EulaForm
{
    public class SalesForceServiceTests
    {
        private sealed class LoopbackService : ISalesForceConfigurationProvider
        {
            public LoopbackService(int port)
            {
                Url = $"http://127.0.0.1:{port}/optin/";
            }

            public string AuthToken => "test-token";

            public string Url { get; }
        }

        private static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static Task<IOptInResult> Send(int port)
        {
            var service = new SalesForceService(new LoopbackService(port), new OptInToUserInformationConverter(), new OptInResultFactory());
            return service.SendAsync(new UserOptIn { EmailAddress = "user@example.com" });
        }

        /// <summary>Posts once to a listener that answers with the given status.</summary>
        private static async Task<IOptInResult> SendTo(HttpStatusCode status)
        {
            var port = FreeLoopbackPort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/optin/");
            listener.Start();
            try
            {
                var sending = Send(port);
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = (int)status;
                context.Response.Close();
                return await sending;
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public async Task AnyOtherAnswerThanOkIsAFailure()
        {
            var result = await SendTo(HttpStatusCode.Created);

            Assert.False(result.Success);
            Assert.Equal("Remote service is not available.", result.ErrorMessage);
        }

        [Fact]
        public async Task ARefusedConnectionIsReportedAsNoConnection()
        {
            var result = await Send(FreeLoopbackPort());

            Assert.False(result.Success);
            Assert.Equal("Internet connection is not available.", result.ErrorMessage);
        }
    }
}
