/*
 * Status of a service call, serialized by data contract, where OK is 0 and Error is 1.
 */
using System.Runtime.Serialization;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    [DataContract(Name = "NServiceCallStatus", Namespace = Namespaces.Services)]
    public enum NServiceCallStatus
    {
        [EnumMember]
        OK = 0,

        [EnumMember]
        Error
    }
}
