/*
 * Lists a user's groups, contracts and applications; the constructor copies each input sequence
 * into fresh lists, while the parameterless constructor leaves every member null so nothing but
 * what is later assigned gets serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AuthenticationServiceTypes
{
    [DataContract]
    public class UserMembershipResponse
    {
        /// <summary>
        /// Each string is serialized as a Group element; ContractList does the same with Contract.
        /// </summary>
        [CollectionDataContract(ItemName = "Group")]
        public class GroupList : List<string> {}

        [CollectionDataContract(ItemName = "Contract")]
        public class ContractList : List<string> {}

        [DataContract(Name = "Application")]
        public class ApplicationEntry
        {
            [DataMember(Name = "Name")] public string name;
            [DataMember(Name = "Identifier")] public string applicationIdentifier;
        }

        [DataMember(Name = "Groups", EmitDefaultValue = false, Order = 1)]
        public GroupList groups;
        [DataMember(Name = "Contracts", EmitDefaultValue = false, Order = 2)]
        public ContractList contracts;
        [DataMember(Name = "Applications", EmitDefaultValue = false, Order = 3)]
        public List<ApplicationEntry> applications;
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false, Order = 4)]
        public ErrorCode? errorCode;

        /// <summary>
        /// None of the three sequences may be null: AddRange and the List constructor throw
        /// ArgumentNullException on null.
        /// </summary>
        public UserMembershipResponse(
            IEnumerable<string> groups,
            IEnumerable<string> contracts,
            IEnumerable<ApplicationEntry> applications,
            ErrorCode? errorCode = null)
        {
            this.groups = new GroupList();
            this.groups.AddRange(groups);
            this.contracts = new ContractList();
            this.contracts.AddRange(contracts);
            this.applications = new List<ApplicationEntry>(applications);
            this.errorCode = errorCode;
        }

        /// <summary>
        /// Lists stay null here, and EmitDefaultValue = false then omits them.
        /// </summary>
        public UserMembershipResponse() { }
    }
}
