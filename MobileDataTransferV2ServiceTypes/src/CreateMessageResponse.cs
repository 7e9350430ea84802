/*
 * Carries the reply to creating a message: an upload key and an error code, each left out of the
 * serialized output when null.
 */
using System.Runtime.Serialization;

namespace MobileDataTransferV2ServiceTypes
{
    [DataContract(Name = "CreateMessageResponse")]
    public class CreateMessageResponse
    {

        [DataMember(Name = "UploadKey", EmitDefaultValue = false)]
        public string uploadKey;

        [DataMember(Name = "ErrorCode", EmitDefaultValue = false)]
        public ErrorCode? errorCode;

        public CreateMessageResponse(string uploadKey, ErrorCode? errorCode)
        {
            this.errorCode = errorCode;
            this.uploadKey = uploadKey;
        }

    }

}
