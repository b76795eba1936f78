namespace Oblatix.ManicTime.Shared.Helpers;

public static class SharedDateTimeHelper
{
	/// <summary>The day of the time.</summary>
	public static Date ToDate(DateTime dateTime)
	{
		return new Date(dateTime);
	}
}
