/*
 * Extends NetworkResponse with a typed Content parsed as JSON from the HTTP body. After the base
 * copies the response, Content is read only when no error has been recorded. If parsing throws,
 * the exception becomes the stored error, and the raw body text is sent to the error tracker
 * together with the target type's full name. NetworkOfflineContent is a separate holder of a
 * stream, a path and a content type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Extensions;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Models.NetworkModels
{
    public class NetworkResponse<T> : NetworkResponse
	{
        public T Content { get; set; }

        public override async Task SetFromNetworkResponse(NetworkResponse networkResponse)
        {
            await base.SetFromNetworkResponse(networkResponse);

            // An errored response skips parsing, so Content keeps its previous value, default(T)
            // on a new instance.
            if (!IsErrorOccured())
            {
                try
                {
                    Content = await networkResponse.Response.Content.ReadAsJsonAsync<T>();
                }
                catch (System.Exception e)
                {
                    // Content is not assigned on failure, and this error makes the response count
                    // as failed.
                    _error = new NetworkErrorModel() { Message = e.Message, Exception = e };

                    string contentString = string.Empty;
                    // The body is read a second time only as attachment text; if that read fails
                    // too, the attachment is empty rather than the app crashing.
                    try
                    {
                        contentString = await networkResponse.Response.Content.ReadAsStringAsync();
                    }
                    catch (System.Exception)
                    {
                        // whatever, just not to crush the app
                    }

                    // The tracker call is skipped when Resolve yields null; the target type name
                    // is attached so failures can be grouped by type.
                    AppContainer.Resolve<IErrorTrackerService>()?.TrackError(
                        new NetworkResponseDeserializationException(e),
                        new System.Collections.Generic.Dictionary<CrashProperty, object>()
                        {
                            { CrashProperty.Type, typeof(T).FullName}
                        },
                        ErrorAttachmentLog.AttachmentWithText(contentString ?? string.Empty, "content")
                        );
                }
            }
        }
    }

    public class NetworkOfflineContent
    {
        public System.IO.Stream Content { get; set; }
        public string Path { get; set; }
        public System.Net.Http.Headers.MediaTypeHeaderValue ContentType { get; set; }
    }
}
