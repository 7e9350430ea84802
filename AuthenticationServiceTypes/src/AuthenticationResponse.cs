/*
 * Value type describing the outcome of an authentication attempt; the constructor fills every
 * field, and unset optional fields are null so the serializer omits them.
 */
using System;
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    [DataContract]
    public struct AuthenticationResponse
    {
        /// <summary>
        /// Lacks EmitDefaultValue = false, so false is always written.
        /// </summary>
        [DataMember(Name = "Success", Order = 1)]
        public bool success;
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false, Order = 2)]
        public ErrorCode? errorCode;
        [DataMember(Name = "Token", EmitDefaultValue = false, Order = 3)]
        public string token;
        [DataMember(Name = "ExpiryTime", EmitDefaultValue = false, Order = 4)]
        public DateTime? expiryTime;
        [DataMember(Name = "IsADAccount", EmitDefaultValue = false, Order = 5)]
        public bool? isADAccount;

        /// <summary>
        /// Only success is required; for example new AuthenticationResponse(false,
        /// ErrorCode.INCORRECT_PASSWORD) serializes just Success and ErrorCode.
        /// </summary>
        public AuthenticationResponse(
            bool success,
            ErrorCode? errorCode = null,
            string token = null,
            DateTime? expiryTime = null,
            bool? isADAccount = null)
        {
            this.success = success;
            this.errorCode = errorCode;
            this.token = token;
            this.expiryTime = expiryTime;
            this.isADAccount = isADAccount;
        }
    }
}
