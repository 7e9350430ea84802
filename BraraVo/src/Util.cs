/*
 * Provides the exception for failed HTTP replies and blocking GET and POST extension methods on
 * HttpClient that parse a successful body as JSON into the requested type.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace BraraVo
{
    public class WebRequestFailedException : Exception
    {
        /// <summary>
        /// The message puts the numeric and named status before the body; for example a 404 reply
        /// starts "code: 404 (NotFound)" and then the response text on following lines.
        /// </summary>
        public WebRequestFailedException(HttpStatusCode code, string response)
            : base("code: " + (int)code + " (" + code.ToString() + ")\n"
                    + "response:\n" + response)
        { }
    }

    static class Util
    {
        public static T DoGetRequest<T>(this HttpClient httpClient, string URL)
        {
            // Waiting on Result blocks the calling thread, and a network failure arrives wrapped
            // in AggregateException rather than as WebRequestFailedException.
            var response = httpClient.GetAsync(URL).Result;
            if (response.IsSuccessStatusCode)
            {
                var stream = response.Content.ReadAsStreamAsync().Result;
                var serializer = new JsonSerializer();
                JsonTextReader jsonTextReader = new JsonTextReader(new StreamReader(stream));
                return serializer.Deserialize<T>(jsonTextReader);
            }
            else
            {
                // Any non-success status reads the body as text so the exception message shows
                // what the server sent.
                var responseStr = response.Content.ReadAsStringAsync().Result;
                throw new WebRequestFailedException(response.StatusCode, responseStr);
            }
        }

        public static T DoPostRequest<T>(this HttpClient httpClient, string URL, HttpContent content)
        {
            // Same flow as DoGetRequest, with the given content sent as the POST body.
            var response = httpClient.PostAsync(URL, content).Result;
            if (response.IsSuccessStatusCode)
            {
                var stream = response.Content.ReadAsStreamAsync().Result;
                var serializer = new JsonSerializer();
                JsonTextReader jsonTextReader = new JsonTextReader(new StreamReader(stream));
                return serializer.Deserialize<T>(jsonTextReader);
            }
            else
            {
                var responseStr = response.Content.ReadAsStringAsync().Result;
                throw new WebRequestFailedException(response.StatusCode, responseStr);
            }
        }
    }
}
