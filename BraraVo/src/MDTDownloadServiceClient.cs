/*
 * Calls the download endpoints under the service's /download/ path, blocking on each task's
 * Result. The list call goes through the Util helper, which parses JSON, while a chunk call
 * returns raw body bytes together with a hash and version read from response headers. A failing
 * status code becomes a WebRequestFailedException carrying the response body.
 */
using MobileDataTransferV2ServiceTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;

namespace BraraVo
{
    class MDTDownloadServiceClient
    {
        private HttpClient httpClient;

        public MDTDownloadServiceClient(String serviceBaseURL)
        {
            this.httpClient = new HttpClient();
            // TrimEnd keeps a base given with or without a trailing slash from producing a double
            // slash, and the trailing slash after download makes relative request paths resolve
            // beneath it, so a base ending in /api/ becomes /api/download/ and the chunk request
            // lands at /api/download/getApplicationDataChunk.
            this.httpClient.BaseAddress = new Uri(serviceBaseURL.TrimEnd('/') + "/download/");
        }

        public ApplicationDataListResponse GetApplicationDataList(string applicationIdentifier, string userSecurityToken, bool IncludeOptional = false)
        {
            return httpClient.DoGetRequest<ApplicationDataListResponse>("getApplicationDataList?"
                + "applicationIdentifier=" + Uri.EscapeDataString(applicationIdentifier)
                + "&userSecurityToken=" + Uri.EscapeDataString(userSecurityToken)
                + "&includeOptional=" + IncludeOptional.ToString());
        }

        public class GetApplicationDataChunkResponse
        {
            public byte[] data;
            public string hash;
            public int version;
        }

        public GetApplicationDataChunkResponse GetApplicationDataChunk(string applicationIdentifier, string dataIdentifier, int chunkStart, int chunkLength, string userSecurityToken)
        {
            // EscapeDataString throws ArgumentNullException for a null identifier or token before
            // any request is sent.
            var response = httpClient.GetAsync("getApplicationDataChunk?"
                 + "applicationIdentifier=" + Uri.EscapeDataString(applicationIdentifier)
                 + "&dataIdentifier=" + Uri.EscapeDataString(dataIdentifier)
                 + "&chunkStart=" + chunkStart.ToString()
                 + "&chunkLength=" + chunkLength.ToString()
                 + "&userSecurityToken=" + Uri.EscapeDataString(userSecurityToken)).Result;
            if (response.IsSuccessStatusCode)
            {
                var stream = response.Content.ReadAsStreamAsync().Result;
                var ms = new MemoryStream();
                stream.CopyTo(ms);

                // GetValues throws when a header is absent and Int32.Parse throws on a non-numeric
                // value, so a reply lacking either header fails instead of returning partial data.
                return new GetApplicationDataChunkResponse()
                {
                    data = ms.ToArray(),
                    hash = response.Headers.GetValues("VELTATORDataHash").First(),
                    version = Int32.Parse(response.Headers.GetValues("VELTATORDataVersion").First())
                };
            }
            else
            {
                var responseStr = response.Content.ReadAsStringAsync().Result;
                throw new WebRequestFailedException(response.StatusCode, responseStr);
            }
        }
    }
}
