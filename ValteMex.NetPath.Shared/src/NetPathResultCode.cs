/*
 * Defines the result codes sent through data-contract serialization under the Strings namespace;
 * only [EnumMember] members serialize, and Ok is 0, the enum's default.
 */
using System.Runtime.Serialization;

namespace ValteMex.NetPath.Shared
{
    [DataContract(Namespace = Strings.NetPathServiceNamespace)]
    public enum NetPathResultCode
    {
        [EnumMember]
        Ok = 0,

        [EnumMember]
        UIError = 1,

        [EnumMember]
        LogicError = 2,

        [EnumMember]
        SecurityError = 3,

        [EnumMember]
        InternalError = 4,

        [EnumMember]
        ServerBusy = 5,
    }
}
