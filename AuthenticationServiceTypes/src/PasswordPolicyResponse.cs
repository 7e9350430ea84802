/*
 * Serializable response carrying four minimum password lengths, written in a fixed order under the
 * capitalized contract names rather than the field names.
 */
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    [DataContract]
    public class PasswordPolicyResponse
    {
        /// <summary>
        /// Every length is always written, even zero, because none of these members suppresses
        /// default values.
        /// </summary>
        [DataMember(Name = "MinPasswordLength", Order = 1)]
        public int minPasswordLength;

        [DataMember(Name = "MinPasswordLengthNoSymbols", Order = 2)]
        public int minPasswordLengthNoSymbols;

        [DataMember(Name = "MinPasswordLengthNoNumbers", Order = 3)]
        public int minPasswordLengthNoNumbers;

        [DataMember(Name = "MinPasswordLengthUnrestricted", Order = 4)]
        public int minPasswordLengthUnrestricted;
    }
}
