namespace Oblatix.ManicTime.Shared.Users;

public class ServerUser
{
	public int UserId { get; set; }
}
