using AlvoVex.Services.Implementations;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace AlvoVex.Helpers
{
    public static class NetworkOperationHelper
    {
        /// <summary>
        /// The status code and media type the caller passes in are set on a response with a
        /// zero-length body.
        /// </summary>
        public static HttpResponseMessage GetEmptyResponse(string mediaType = "application/json", HttpStatusCode httpStatusCode = HttpStatusCode.OK)
        {
            var response = new HttpResponseMessage();
            response.StatusCode = httpStatusCode;
            response.Content = new StreamContent(new MemoryStream(0));
            response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
            return response;
        }

        /// <summary>
        /// A local success response shaped like a ping reply, marked FakePing so callers can tell
        /// it apart from a real one.
        /// </summary>
        public static OperationResult GetFakePingResponse()
        {
            return new OperationResult
            {
                Status = OperationResultStatus.FakePing,
                Response = new HttpResponseMessage()
                {
                    StatusCode = HttpStatusCode.OK,
                    Content =
                    new StringContent("{\"pong\": true, \"version\": 0, \"next_release\": null, \"up_process_state\": null, \"reader_version\": 1}", Encoding.UTF8, "application/json")
                }
            };
        }

        // Interpretation of "418: I'm a teapot" when there is not actually a teapot is left fully up to the HTTP client.
        // Chose it because, unless in charge of some upstream code, it's impossible to actually get back from the server
        // so it can safely be purposed for use other than HTTP
        public static HttpResponseMessage GetNoNetworkResponse()
        {
            return GetEmptyResponse(mediaType: "text/plain", httpStatusCode: ((HttpStatusCode)418));
        }
    }
}
