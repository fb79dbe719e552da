/*
 * Holds a CSRF token, session id and JWT as plain settable strings.
 */
namespace AlvoVex.Models.NetworkModels
{
	public class AuthenticationModel
	{
		public string CSRFToken { get; set; }
		public string SessionId { get; set; }
		public string JWT { get; set; }
	}
}
