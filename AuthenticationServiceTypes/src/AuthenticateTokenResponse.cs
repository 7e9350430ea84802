/*
 * Result of a token check, serialized as Success, ErrorCode, UserName and ExpiryTime in that
 * order.
 */
using System;
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    [DataContract]
    public class AuthenticateTokenResponse
    {
        [DataMember(Name = "Success", Order = 1)]
        public bool success;
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false, Order = 2)]
        public ErrorCode? errorCode;
        [DataMember(Name = "UserName", EmitDefaultValue = false, Order = 3)]
        public string userName;
        /// <summary>
        /// Not nullable, so it is omitted only while it equals default(DateTime).
        /// </summary>
        [DataMember(Name = "ExpiryTime", EmitDefaultValue = false, Order = 4)]
        public DateTime expiryTime;
    }
}
