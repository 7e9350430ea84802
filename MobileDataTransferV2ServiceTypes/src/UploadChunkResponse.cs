/*
 * Carries the reply to uploading one chunk: a completion flag and an optional error code.
 */
using System.Runtime.Serialization;

namespace MobileDataTransferV2ServiceTypes
{
    [DataContract(Name = "UploadChunkResponse")]
    public class UploadChunkResponse
    {

        /// <summary>
        /// With EmitDefaultValue false, a false flag is left out of the output, so the element
        /// appears only when the flag is true.
        /// </summary>
        [DataMember(Name = "MessageComplyed", EmitDefaultValue = false)]
        public bool messageCompleted;

        [DataMember(Name = "ErrorCode", EmitDefaultValue = false)]
        public ErrorCode? errorCode;

        public UploadChunkResponse(bool messageCompleted, ErrorCode? errorCode)
        {
            this.messageCompleted = messageCompleted;
            this.errorCode = errorCode;
        }

    }

}
