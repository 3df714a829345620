/*
 * Plain holder of a username and password, both empty by default.
 */
namespace LastFMPPC
{
	public class UserInfo
	{
		public string username = "";
		public string password = "";
	}
}
