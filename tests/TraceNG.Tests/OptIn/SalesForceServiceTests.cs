using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValteMex.FreeTools.Common.EulaForm.OptIn;
using ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce;
using Xunit;

namespace TraceNG.Tests.OptIn
{
    public class SalesForceServiceTests
    {
        /// <summary>
        /// The opt-in submission as the view model sends it, with the program's settings, reaches the opt-in
        /// service stand-in (stubs/OptInService), started at the configured address with the configured token.
        /// </summary>
        [Fact]
        public async Task SendAsyncSubmissionIsRecordedByTheOptInService()
        {
            var settings = ConfigurationManager.AppSettings;
            var file = Path.GetTempFileName();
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
                    Assert.StartsWith("Listening", service.StandardOutput.ReadLine());
                    var sender = new SalesForceService(new SalesForceConfigurationProvider(), new OptInToUserInformationConverter(), new OptInResultFactory());

                    var result = await sender.SendAsync(new ValteMex.FreeTools.Common.EulaForm.Model.OptIn { EmailAddress = "user@example.test" });

                    Assert.True(result.Success, result.ErrorMessage);
                    var user = JObject.Parse(File.ReadAllLines(file).Single())["Submission"].Single();
                    Assert.Equal("user@example.test", (string)user["Email"]);
                    Assert.True((bool)user["OptIn"]);
                    foreach (var name in new[] { "ProgramID", "CampaignID", "SiteID", "TrackingCode" })
                    {
                        Assert.NotNull(settings[$"OptInDefault{name}"]);
                        Assert.Equal(settings[$"OptInDefault{name}"], (string)user[name]);
                    }
                }
                finally
                {
                    service.Kill();
                    File.Delete(file);
                }
            }
        }
    }
}
