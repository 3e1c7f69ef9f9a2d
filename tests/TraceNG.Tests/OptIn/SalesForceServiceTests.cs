/*
 * Tests SalesForceService.SendAsync against local HTTP endpoints. A one-shot HttpListener on a
 * free loopback port covers status handling, and a port with nothing listening covers a refused
 * connection. The OptInService program, run under mono with the configured address and token,
 * covers a full submission. Outcomes are read from IOptInResult's Success and ErrorMessage.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValteMex.FreeTools.Common.EulaForm.OptIn;
using ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce;
using Xunit;
using UserOptIn = ValteMex.FreeTools.Common.EulaForm.Model.OptIn;

namespace TraceNG.Tests.OptIn
{
    public class SalesForceServiceTests
    {
        /// <summary>
        /// Replaces the configured endpoint with a loopback port chosen by the test and a fixed
        /// token.
        /// </summary>
        private sealed class LoopbackService : ISalesForceConfigurationProvider
        {
            public LoopbackService(int port)
            {
                // The trailing slash matters: HttpListener prefixes must end with one, and SendTo
                // registers this same URL.
                Url = $"http://127.0.0.1:{port}/optin/";
            }

            public string AuthToken => "test-token";

            public string Url { get; }
        }

        /// <summary>
        /// Binding to port 0 has the system assign an unused port, which is read back and then
        /// released for the caller.
        /// </summary>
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
                // The send starts before the wait for its request; awaiting it first would hang,
                // as no response would ever come.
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
            // Created is an HTTP success code too, yet the result must be a failure.
            var result = await SendTo(HttpStatusCode.Created);

            Assert.False(result.Success);
            Assert.Equal("Remote service is not available.", result.ErrorMessage);
        }

        [Fact]
        public async Task ARefusedConnectionIsReportedAsNoConnection()
        {
            // Nothing listens on the chosen port, so the connection is refused.
            var result = await Send(FreeLoopbackPort());

            Assert.False(result.Success);
            Assert.Equal("Internet connection is not available.", result.ErrorMessage);
        }

        /// <summary>
        /// The opt-in submission as the view model sends it, with the program's settings, reaches the opt-in
        /// service stand-in (stubs/OptInService), started at the configured address with the configured token.
        /// </summary>
        [Fact]
        public async Task SendAsyncSubmissionIsRecordedByTheOptInService()
        {
            var settings = ConfigurationManager.AppSettings;
            // The service writes what it receives to this file, which is read back below as JSON.
            var file = Path.GetTempFileName();
            // UseShellExecute must be false for standard output to be redirected.
            var serviceStart = new ProcessStartInfo("mono",
                $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptInService.exe")}\" {settings["SalesForceOptInServiceURL"]} {settings["SalesForceOptInAuthToken"]} \"{file}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var service = Process.Start(serviceStart))
            {
                try
                {
                    // Waits for the service's first line, so the request is sent only once it is
                    // listening.
                    Assert.StartsWith("Listening", service.StandardOutput.ReadLine());
                    var sender = new SalesForceService(new SalesForceConfigurationProvider(), new OptInToUserInformationConverter(), new OptInResultFactory());

                    var result = await sender.SendAsync(new UserOptIn { EmailAddress = "user@example.test" });

                    Assert.True(result.Success, result.ErrorMessage);
                    // Exactly one line is expected, and its Submission array must hold exactly one
                    // user record.
                    var user = JObject.Parse(File.ReadAllLines(file).Single())["Submission"].Single();
                    Assert.Equal("user@example.test", (string)user["Email"]);
                    Assert.True((bool)user["OptIn"]);
                    foreach (var name in new[] { "ProgramID", "CampaignID", "SiteID", "TrackingCode" })
                    {
                        // Checked for null first, so a missing setting cannot pass by matching an
                        // absent field.
                        Assert.NotNull(settings[$"OptInDefault{name}"]);
                        Assert.Equal(settings[$"OptInDefault{name}"], (string)user[name]);
                    }
                }
                finally
                {
                    // Kill ends the service whatever the outcome; the using then disposes the
                    // process object.
                    service.Kill();
                    File.Delete(file);
                }
            }
        }
    }
}
