/*
 * JSON shapes for the current-user response. The data part gives login attributes, with a CSRF
 * token, a logged-in flag and an optional platform user id, plus named relationships, each
 * pointing at a record by type and id. The included part lists records with email, first and last
 * name and an employee flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvoVex.Models.NetworkModels
{
	public class UserMeNetworkModel
	{
		[JsonProperty("data")]
		public LoginNetworkModel Data { get; set; }

		[JsonProperty("included")]
		public List<UserMeIncludedNetworkModel> Included { get; set; }
	}

	public class LoginNetworkModel
	{
		[JsonProperty("attributes")]
        public LoginAttributesNetworkModel Attributes { get; set; }

		/// <summary>
		/// A dictionary keyed by relationship name, so every relationship the response sends is
		/// kept without a property per name.
		/// </summary>
		[JsonProperty("relationships")]
		public Dictionary<string, RelationshipNetworkModel> Relationships { get; set; }
	}

	public class RelationshipNetworkModel
	{
		[JsonProperty("data")]
		public RelationshipDataNetworkModel Data { get; set; }
	}

	public class RelationshipDataNetworkModel
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }
	}

	public class LoginAttributesNetworkModel
	{
		[JsonProperty("csrf_token")]
		public string CSRFToken { get; set; }

		/// <summary>
		/// A missing is_logged_in value deserializes as false.
		/// </summary>
		[JsonProperty("is_logged_in")]
		public bool IsLoggedIn { get; set; }

		/// <summary>
		/// Nullable, so a response without a platform user id reads as null rather than zero.
		/// </summary>
		[JsonProperty("platform_user_id")]
        public long? PlatformUserId { get; set; }
	}

	public class UserMeIncludedNetworkModel
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Attributes are read with one shape for every included record, whatever its type.
		/// </summary>
		[JsonProperty("attributes")]
		public UserIncludedAttributes Attributes { get; set; }
	}

	public class UserIncludedAttributes
	{
		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("first_name")]
		public string FirstName { get; set; }

		[JsonProperty("last_name")]
		public string LastName { get; set; }

		[JsonProperty("is_alvovex_employee")]
		public bool IsAlvoVexEmployee { get; set; }
	}
}
