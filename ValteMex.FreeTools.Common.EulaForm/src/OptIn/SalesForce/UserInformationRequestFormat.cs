using System.Collections.Generic;

namespace ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce
{
    /// <summary>
    /// JSON envelope for the POST, holding a list of user records and a per-message identifier.
    /// </summary>
    internal sealed class UserInformationRequestFormat
    {
        public List<UserInformation> Submission { get; set; }
        public string MessageGuid { get; set; }
    }
}
