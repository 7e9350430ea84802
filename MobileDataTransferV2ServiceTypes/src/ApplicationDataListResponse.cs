/*
 * Describes the reply to a request for application data: a list of entries and an optional error
 * code. Each entry gives an item's identifier, version, hash, length, user and optional flags,
 * description and file name. The outer type and its nested entry type are both data contracts, so
 * values travel under the Name in each DataMember attribute, not under the field names.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace MobileDataTransferV2ServiceTypes
{

    [DataContract(Name = "ApplicationDataListResponse")]
    public class ApplicationDataListResponse
    {

        /// <summary>
        /// With EmitDefaultValue false, a null list is left out of the serialized reply rather than
        /// written as an empty element.
        /// </summary>
        [DataMember(Name = "AppDataList", EmitDefaultValue = false)]
        public List<AppDataEntry> appDataList;

        /// <summary>
        /// This is left out when null; because the type is nullable, a set value of AUTH_FAILED (0)
        /// is still written.
        /// </summary>
        [DataMember(Name = "ErrorCode", EmitDefaultValue = false)]
        public ErrorCode? errorCode;

        public ApplicationDataListResponse (List<AppDataEntry> appDataList, ErrorCode? errorCode)
        {
            this.appDataList = appDataList;
            this.errorCode = errorCode;
        }

        [DataContract(Name = "AppDataEntry")]
        public class AppDataEntry
        {

            [DataMember(Name = "Identifier")]
            public string identifier;

            [DataMember(Name = "Version")]
            public int version;

            [DataMember(Name = "DataHash")]
            public string dataHash;

            [DataMember(Name = "DataLength")]
            public int dataLength;

            [DataMember(Name = "IsUserSpecific")]
            public bool isUserSpecific;

            [DataMember(Name = "IsOptional")]
            public bool IsOptional;

            [DataMember(Name = "Description")]
            public string Description;

            [DataMember(Name = "FileName")]
            public string FileName;

            public AppDataEntry() { }

            public AppDataEntry(string identifier, int version, string dataHash, int dataLength, bool isUserSpecific, bool IsOptional, string Description, string FileName)
            {
                this.identifier = identifier;
                this.version = version;
                this.dataHash = dataHash;
                this.dataLength = dataLength;
                this.isUserSpecific = isUserSpecific;
                this.IsOptional = IsOptional;
                this.Description = Description;
                this.FileName = FileName;
            }


        }

    }

}
