namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

public class SaveWorkFreeDayDto
{
	public DateTime Date { get; set; }

	public string Name { get; set; } = "";
}
