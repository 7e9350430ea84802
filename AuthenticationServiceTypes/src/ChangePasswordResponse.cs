/*
 * Error codes shared by the response types, plus a password change response holding a success flag
 * and an optional code.
 */
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    public enum ErrorCode
    {
        /// <summary>
        /// Zero is the enum default, but errorCode fields are nullable, so INVALID_INPUT is still
        /// serialized rather than omitted.
        /// </summary>
        INVALID_INPUT = 0,
        INVALID_USERNAME = 1,
        TOO_MANY_ATTEMPTS = 2,
        ACCOUNT_DISABLED = 3,
        INCORRECT_PASSWORD = 4,
        PASSWORD_CHANGE_REQUIRED = 5,
        AD_DISABLED = 6,
        AD_LOCKED = 7,
        AD_RESTRICTED = 8,
        AD_OUTSIDE_HOURS = 9,
        AD_PASSWORD_CHANGE_REQUIRED = 10,
        AD_UNKNOWN_ERROR = 11,
        PASSWORD_NOT_DIFFERENT = 12,
        PASSWORD_INSUFFICIENT = 13,
        PASSWORD_USED_RECENTLY = 14,
        INTERNAL_ERROR = -1,
    }

    [DataContract]
    public struct ChangePasswordResponse
    {
        [DataMember(Name = "Success", Order = 1)]
        public bool success;
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false, Order = 2)]
        public ErrorCode? errorCode;

        /// <summary>
        /// Both arguments are required; pass null for errorCode to omit it.
        /// </summary>
        public ChangePasswordResponse(bool success, ErrorCode? errorCode)
        {
            this.success = success;
            this.errorCode = errorCode;
        }
    }
}
