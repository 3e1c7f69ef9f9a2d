/*
 * Data-contract model that holds the email address a user gives when opting in.
 */
using System.Runtime.Serialization;
using ValteMex.FreeTools.Common.EulaForm.OptIn;

namespace ValteMex.FreeTools.Common.EulaForm.Model
{
    [DataContract]
    public class OptIn : IOptIn
    {
        [DataMember]
        public string EmailAddress { get; set; }
    }
}
