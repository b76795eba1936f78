namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>The country whose public holidays the holiday web API gives.</summary>
public class WorkFreeDaysCountry
{
}
