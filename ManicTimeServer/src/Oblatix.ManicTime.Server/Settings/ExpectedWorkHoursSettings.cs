/*
 * An on/off switch with a number of expected work hours.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class ExpectedWorkHoursSettings
{
	public bool Enabled { get; set; }
	public double Hours { get; set; }
}
