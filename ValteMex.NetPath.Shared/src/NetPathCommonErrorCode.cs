using System.Runtime.Serialization;

namespace ValteMex.NetPath.Shared
{
    /// <summary>
    /// This enum is part of the service data contract. Its members go over the wire by name, so
    /// renaming a member breaks clients built against it.
    /// </summary>
    [DataContract(Namespace = Strings.NetPathServiceNamespace)]
    public enum NetPathCommonErrorCode
    {
        /// <summary>
        /// None error
        /// </summary>
        [EnumMember]
        Ok = 0,

        /// <summary>
        /// Internal server error
        /// </summary>
        [EnumMember]
        ServerError = 1,

        /// <summary>
        /// Node id is invalid
        /// </summary>
        [EnumMember]
        InvalidNodeID = 2,

        /// <summary>
        /// [obsolete]Node list is empty
        /// </summary>
        [EnumMember]
        EmptyNodeList = 3,

        /// <summary>
        /// Template id is invalid
        /// </summary>
        [EnumMember]
        InvalidTemplateID = 4,

        /// <summary>
        /// [obsolete]Template list is empty
        /// </summary>
        [EnumMember]
        EmptyTemplateList = 5,
    }
}
