/*
 * Serializable response pairing a boolean result with an optional error code.
 */
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    [DataContract]
    public class BoolResponse
    {
        [DataMember(Name = "Value", Order = 1)]
        public bool value;
        /// <summary>
        /// Left out of the serialized output when null, because default values are not emitted.
        /// </summary>
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false, Order = 2)]
        public ErrorCode? errorCode;
    }
}
