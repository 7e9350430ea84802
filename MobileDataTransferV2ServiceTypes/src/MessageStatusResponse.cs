/*
 * Reports whether a message is complete, which chunks have arrived, and an optional error code.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MobileDataTransferV2ServiceTypes
{
    [DataContract]
    public class MessageStatusResponse
    {

        [DataMember(Name = "Completed")]
        public bool completed;

        [DataMember(Name = "CompletedChunks")]
        public ChunkList completedChunks;

        [DataMember(Name = "ErrorCode", EmitDefaultValue = false)]
        public ErrorCode? errorCode;

        public MessageStatusResponse (bool completed, IEnumerable<int> completedChunks, ErrorCode? errorCode)
        {
            this.completed = completed;
            // A null sequence leaves completedChunks null, which is still written because
            // EmitDefaultValue is not turned off for it; a sequence such as 0, 2 is copied and
            // becomes two Chunk elements.
            if (completedChunks != null)
            {
                this.completedChunks = new ChunkList();
                this.completedChunks.AddRange(completedChunks);
            }
            this.errorCode = errorCode;
        }

        [CollectionDataContract(ItemName = "Chunk")]
        public class ChunkList : List<int>
        {
            public ChunkList() : base() { }
        }


    }

}
