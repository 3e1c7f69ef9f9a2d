/*
 * Maps an opt-in into the outbound user record. Only the email comes from the user; name, company,
 * country and phone are fixed placeholders.
 */
using System.Configuration;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    internal sealed class OptInToUserInformationConverter : IOptInToUserInformationConverter
    {
        public UserInformation convert(IOptIn optIn)
        {
            return new UserInformation()
            {
                FirstName = "Unknown",
                LastName = "Unknown",
                Company = "Unknown",
                Country = "US",
                Phone = "",
                OptIn = true,
                ProgramID = ConfigurationManager.AppSettings["OptInDefaultProgramID"],
                CampaignID = ConfigurationManager.AppSettings["OptInDefaultCampaignID"],
                SiteID = ConfigurationManager.AppSettings["OptInDefaultSiteID"],
                TrackingCode = ConfigurationManager.AppSettings["OptInDefaultTrackingCode"],
                Email = optIn.EmailAddress
            };
        }
    }
}
