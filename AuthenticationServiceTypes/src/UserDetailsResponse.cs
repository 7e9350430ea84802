/*
 * User details response; every member is optional and any null one is left out of the serialized
 * output, so an error response may carry only ErrorCode.
 */
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    [DataContract]
    public class UserDetailsResponse
    {
        [DataMember(Name = "UserName", EmitDefaultValue = false, Order = 1)]
        public string userName;
        [DataMember(Name = "FirstName", EmitDefaultValue = false, Order = 2)]
        public string firstName;
        [DataMember(Name = "LastName", EmitDefaultValue = false, Order = 3)]
        public string lastName;
        [DataMember(Name = "Email", EmitDefaultValue = false, Order = 4)]
        public string email;
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false, Order = 5)]
        public ErrorCode? errorCode;
    }
}
