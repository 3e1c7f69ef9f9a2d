namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    /// <summary>
    /// Flat record that Json.NET serializes as one submission entry. With no naming attributes, the
    /// JSON field names are the property names as written, for example ProgramID.
    /// </summary>
    internal sealed class UserInformation
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public bool OptIn { get; set; }
        public string ProgramID { get; set; }
        public string CampaignID { get; set; }
        public string SiteID { get; set; }
        public string TrackingCode { get; set; }
    }
}
