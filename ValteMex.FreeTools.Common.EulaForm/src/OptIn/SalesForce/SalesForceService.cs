using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    /// <summary>
    /// Sends one opt-in as a JSON POST to the configured endpoint and returns the outcome as a
    /// result object rather than throwing. Data flows from converter to request envelope, then to a
    /// serialized body, then to the HTTP call. The status code or exception type is then mapped to
    /// a result through the factory.
    /// </summary>
    internal sealed class SalesForceService : IOptInService
    {
        private readonly ISalesForceConfigurationProvider configurationProvider;
        private readonly IOptInToUserInformationConverter optInToUserInformationConverter;
        private readonly IOptInResultFactory resultFactory;

        public SalesForceService(ISalesForceConfigurationProvider configurationProvider, IOptInToUserInformationConverter optInToUserInformationConverter, IOptInResultFactory resultFactory)
        {
            this.configurationProvider = configurationProvider;
            this.optInToUserInformationConverter = optInToUserInformationConverter;
            this.resultFactory = resultFactory;
        }

        /// <summary>
        /// Each request gets a new GUID and a submission list with exactly one user record.
        /// </summary>
        private UserInformationRequestFormat PrepareRequestBody(IOptIn optIn)
        {
            var userInformation = optInToUserInformationConverter.convert(optIn);
            return new UserInformationRequestFormat()
            {
                MessageGuid = Guid.NewGuid().ToString(),
                Submission = new List<UserInformation> { userInformation }
            };
        }

        public async Task<IOptInResult> SendAsync(IOptIn opt)
        {
            // A new client is created per call and disposed once the response or error has been
            // handled.
            using (var httpClient = new HttpClient())
            {
                var requestBody = PrepareRequestBody(opt);
                var json = JsonConvert.SerializeObject(requestBody);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // The URL and token are read from configuration at send time, so configuration
                // changes apply to the next send.
                var request = new HttpRequestMessage(HttpMethod.Post, configurationProvider.Url);
                request.Headers.Add("Cache-Control", "no-cache");
                request.Headers.Add("SecurityToken", configurationProvider.AuthToken);
                request.Content = content;

                // Only the send and the status check are inside the try; serialization and header
                // setup above it propagate their exceptions to the caller.
                try
                {
                    var response = await httpClient.SendAsync(request);
                    // Only exactly 200 counts as success; for example, 201 or 204 produce the
                    // "Remote service is not available." failure.
                    var success = response.StatusCode == System.Net.HttpStatusCode.OK;

                    if (success)
                    {
                        return resultFactory.Create(success);
                    }
                    
                    return resultFactory.Create(success, "Remote service is not available.");
                }
                catch (HttpRequestException)
                {
                    return resultFactory.Create(false, "Internet connection is not available.");
                }
                catch (Exception ex)
                {
                    return resultFactory.Create(false, ex.Message);
                }
            }
        }
    }
}
