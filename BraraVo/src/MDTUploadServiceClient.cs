/*
 * Wraps the upload endpoints under /upload/: createMessage registers a message by ID, length, hash
 * and chunk size, while status queries and chunk posts also carry an upload key. Each call blocks
 * until the reply arrives, then either returns the parsed JSON reply or throws
 * WebRequestFailedException with the response body.
 */
using MobileDataTransferV2ServiceTypes;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace BraraVo
{
    class MDTUploadServiceClient
    {
        private HttpClient httpClient;

        public MDTUploadServiceClient(String serviceBaseURL)
        {
            this.httpClient = new HttpClient();
            this.httpClient.BaseAddress = new Uri(serviceBaseURL.TrimEnd('/') + "/upload/");
        }

        public CreateMessageResponse CreateMessage(Guid messageID, int dataLength, string dataHash, int chunkSize, string applicationIdentifier, string userSecurityToken)
        {
            // The Guid is sent in its default hyphenated form, and the numbers as plain decimal
            // text.
            return httpClient.DoGetRequest<CreateMessageResponse>("createMessage?"
                 + "messageID=" + Uri.EscapeDataString(messageID.ToString())
                 + "&dataLength=" + dataLength.ToString()
                 + "&dataHash=" + Uri.EscapeDataString(dataHash)
                 + "&chunkSize=" + chunkSize.ToString()
                 + "&applicationIdentifier=" + Uri.EscapeDataString(applicationIdentifier)
                 + "&userSecurityToken=" + Uri.EscapeDataString(userSecurityToken));
        }

        public MessageStatusResponse GetMessageStatus(Guid messageID, string uploadKey)
        {
            // A null uploadKey makes EscapeDataString throw before any request is sent.
            return httpClient.DoGetRequest<MessageStatusResponse>("getMessageStatus?"
                + "messageID=" + Uri.EscapeDataString(messageID.ToString())
                + "&uploadKey=" + Uri.EscapeDataString(uploadKey));
        }

        public UploadChunkResponse UploadChunk(Guid messageID, string uploadKey, int chunkNumber, string hash, byte[] data)
        {
            // The chunk bytes go as the raw POST body, while the chunk number and hash travel in
            // the query string.
            var content = new ByteArrayContent(data);
            return httpClient.DoPostRequest<UploadChunkResponse>("uploadChunk?"
               + "messageID=" + Uri.EscapeDataString(messageID.ToString())
               + "&uploadKey=" + Uri.EscapeDataString(uploadKey)
               + "&chunkNumber=" + chunkNumber.ToString()
               + "&hash=" + Uri.EscapeDataString(hash), content);
        }
    }
}
