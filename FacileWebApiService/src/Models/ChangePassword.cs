/*
 * Holds a new password and a token, both starting as empty strings rather than null.
 */
namespace FacileWebApiService.Models
{
	public class ChangePassword
	{
		public string new_password { get; set; } = "";
		public string token { get; set; } = "";
	}
}
