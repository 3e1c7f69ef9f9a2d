using  System.Configuration;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    /// <summary>
    /// Supplies the opt-in service endpoint and auth token from appSettings. Both are read on each
    /// property access, and a missing key yields null.
    /// </summary>
    internal sealed class SalesForceConfigurationProvider : ISalesForceConfigurationProvider
    {
        public string Url
        {
            get
            {
                return ConfigurationManager.AppSettings["SalesForceOptInServiceURL"];
            }
        }

        public string AuthToken
        {
            get
            {
                return ConfigurationManager.AppSettings["SalesForceOptInAuthToken"];
            }
        }
    }

}
