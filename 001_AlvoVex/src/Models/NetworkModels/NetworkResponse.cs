/*
 * Wraps an HttpResponseMessage with an error model and answers questions about what went wrong.
 * SetResponse stores the message and, for any non-success status, reads the body into a
 * NetworkErrorModel; SetException records a thrown exception without touching the response;
 * SetFromNetworkResponse copies both fields from another instance. The checks read that shared
 * state: IsAuthenticationExpired needs Response set, IsAuthError needs Error set, and the detail
 * checks parse the raw body kept in the error.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using AlvoVex.Helpers;

namespace AlvoVex.Models.NetworkModels
{
	public class NetworkResponse
	{
		protected HttpResponseMessage _response;
		protected NetworkErrorModel _error;

		public NetworkErrorModel Error { get => _error; set => _error = value; }
		public HttpResponseMessage Response => _response;

		public async Task SetResponse(HttpResponseMessage httpResponseMessage)
		{
			_response = httpResponseMessage;
			// Clearing first means a reused instance that gets a success response no longer
			// reports an earlier failure.
			_error = null;

			if (!_response.IsSuccessStatusCode)
				_error = await GetError();
		}

		public bool IsErrorOccured()
		{
			return Error != null;
		}

		public bool IsSocketException()
		{
			// Looks one level into InnerException, so a SocketException wrapped once, as inside an
			// HttpRequestException, still counts.
			return Error?.Exception is SocketException || Error?.Exception?.InnerException is SocketException;
		}

		public bool IsAuthenticationExpired()
		{
			// Only 401 or 403 from the platform or store host count as an expired sign-in.
			if ((Response.StatusCode == HttpStatusCode.Forbidden || Response.StatusCode == HttpStatusCode.Unauthorized) &&
				(Response.RequestMessage.RequestUri.Host.Equals(AlvoVex.Infrastructure.Settings.PLATFORM_HOST, StringComparison.InvariantCultureIgnoreCase) ||
				Response.RequestMessage.RequestUri.Host.Equals(AlvoVex.Infrastructure.Settings.ALVOVEX_HOST, StringComparison.InvariantCultureIgnoreCase)))
			{
				// A 401 or 403 whose body carries the too_many detail is a session-limit refusal,
				// not an expired sign-in, so it yields false.
				return !IsSessionLimitErrorOccured();
			}

			return false;
		}

		public bool IsAuthError()
		{
			// After SetException alone, Code stays 0, so this is false.
			return Error.Code == 401 || Error.Code == 403;
		}

		public bool IsSessionLimitErrorOccured()
		{
			return IsErrorDetailOccured("too_many");
		}

		/// <summary>
		/// True when one of the JSON:API errors of the body has this detail, such as "too_many" for
		/// the session limit or "subscription_expired" for a lapsed subscription.
		/// </summary>
		public bool IsErrorDetailOccured(string detail)
		{
            try
            {
                // A missing body, unparseable JSON or absent errors list all land in the catch and
                // yield false.
                var errorModel = JsonConvertHelper.DeserializeObject<NetworkErrorParsedModel>(_error.ResponseBodyString);
                foreach (var errorDetail in errorModel.Errors)
                {
                    if (errorDetail.Detail.Equals(detail, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
            }
            catch
            {
                //ignore exception
            }
			return false;
		}

		async Task<NetworkErrorModel> GetError()
		{
            string contentStr = null;
            NetworkErrorJsonModel errorModel = null;
            try
            {
                // A failure reading the body propagates to SetResponse's caller; only a JSON parse
                // failure is swallowed, leaving errorModel null.
                contentStr = await _response.Content.ReadAsStringAsync();
                try
                {
                    errorModel = JsonConvertHelper.DeserializeObject<NetworkErrorJsonModel>(contentStr);
                }
                catch (Exception)
                {
                    //ignore exception
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Message falls back from error_message to message to the reason phrase: a 404 with a
            // non-JSON body gives Code 404 and "Not Found".
            return new NetworkErrorModel()
			{
				Code = (int)_response.StatusCode,
				Message = errorModel?.ErrorMessage ?? errorModel?.Message ?? _response.ReasonPhrase,
				ResponseBodyString = contentStr,
				ResponseBodyErrorModel = errorModel,
			};
		}

		public virtual Task SetFromNetworkResponse(NetworkResponse networkResponse)
		{
			// Both fields are reference types, so the two instances then share one error model and
			// one response.
			_error = networkResponse.Error;
			_response = networkResponse.Response;
			return Task.CompletedTask;
		}

		public void SetException(Exception e)
		{
			// Response is left unchanged; the new error has only the exception, with Code 0 and a
			// null message.
			_error = new NetworkErrorModel
			{
				Exception = e
			};
		}
	}
}
