/*
 * Exception whose message is always "User not found."
 */
namespace Oblatix.ManicTime.Server.Users;

public class UserNotFoundException : Exception
{
	public UserNotFoundException()
		: base("User not found.")
	{
	}
}
