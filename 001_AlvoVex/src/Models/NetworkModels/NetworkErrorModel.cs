/*
 * Describes a failed request: status and message, raw and parsed body, or a caught exception.
 */
using System;

namespace AlvoVex.Models.NetworkModels
{
	public class NetworkErrorModel
	{
		public int Code { get; set; }
		public string Message { get; set; }
		public string ResponseBodyString { get; internal set; }
		public NetworkErrorJsonModel ResponseBodyErrorModel { get; internal set; }
		public Exception Exception { get; internal set; }
	}
}
