/*
 * Event data saying why the app went back to the shelf; Reason stays Unknown unless the reason
 * constructor or the setter supplies one.
 */
using System;

namespace AlvoVex.Models.Infrastructure
{
	public class BackToShelfEventArgs : EventArgs
	{
		public BackToShelfEventArgs()
		{
		}

		public BackToShelfEventArgs(ReasonType reason)
		{
			Reason = reason;
		}

		public enum ReasonType
		{
			Unknown,
			LoggedOutStatusCode,
			LoggedOutStatusCodeAfterSessionExpiredStatusCode,
			SessionExpiredStatusCodeTwice,
			MobileViewerResponseError,
			BackToShelfTapped
		}

		public ReasonType Reason { get; set; } = ReasonType.Unknown;
	}
}
