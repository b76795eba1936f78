namespace Oblatix.ManicTime.Server.Users;

public class NotFoundException : Exception
{
	public NotFoundException(string message)
		: base(message)
	{
	}
}
