using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

public static class UserSourceExtensions
{
	/// <summary>Whether the user name is an e-mail address, as the name of a ManicTime user must be (mail goes to it).</summary>
	public static bool ValidateEmail(this IUserSource userSource)
	{
		// The address must match the whole name, so a "Name <address>" form fails; a null name
		// fails too.
		return MailAddress.TryCreate(userSource.Username, out var address) && address.Address == userSource.Username;
	}
}
