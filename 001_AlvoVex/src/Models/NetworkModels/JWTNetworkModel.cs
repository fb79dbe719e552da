/*
 * Newtonsoft.Json shapes for sign-in replies: the sign-in payload arrives wrapped under a "data"
 * key, while a refresh reply carries only the new JWT at top level.
 */
using AlvoVex.Helpers;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
	public class JWTNetworkModel
	{
		[JsonProperty("data")]
		public AuthNetworkModel Data { get; set; }
	}

	public class AuthNetworkModel
	{
		[JsonProperty("message")]
		public string Message { get; set; }

		[JsonProperty("jwt")]
		public string JWT { get; set; }

		[JsonProperty("refresh")]
		public string RefreshToken { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		/// <summary>
		/// A plain bool, so a missing "two_factor" key reads as false.
		/// </summary>
		[JsonProperty("two_factor")]
		public bool TwoFactorEnabled { get; set; }
	}

	public class RefreshJWTResponse
	{
		[JsonProperty("jwt")]
		public string JWT { get; set; }
	}
}
