namespace Oblatix.ManicTime.Shared;

/// <summary>Data changed by someone else meanwhile (answered 409).</summary>
public class ConcurrencyException : Exception
{
	public ConcurrencyException(string message)
		: base(message)
	{
	}
}
