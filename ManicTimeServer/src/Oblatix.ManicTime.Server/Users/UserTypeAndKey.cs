/*
 * Joins a user type and key with a slash: "ManicTime" and "anna" give "ManicTime/anna".
 */
namespace Oblatix.ManicTime.Server.Users;

public static class UserTypeAndKey
{
	public static string Format(string userType, string userKey)
	{
		return userType + "/" + userKey;
	}
}
