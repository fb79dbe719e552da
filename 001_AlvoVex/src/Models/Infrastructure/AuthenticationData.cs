/*
 * Groups a user's email, JWT and platform owner id.
 */
namespace AlvoVex.Models.Infrastructure
{
    public class AuthenticationData
    {
        public string Email { get; set; }
        public string JWT { get; set; }
        public long PlatformOwnerId { get; set; }
    }
}
