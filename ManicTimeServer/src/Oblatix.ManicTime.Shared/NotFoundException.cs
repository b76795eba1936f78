namespace Oblatix.ManicTime.Shared;

/// <summary>What a request names does not exist (answered 404).</summary>
public class NotFoundException : Exception
{
	public NotFoundException(string message)
		: base(message)
	{
	}
}
