/*
 * Like the expected work hours switch, but the hours may be unset.
 */
namespace Oblatix.ManicTime.Server.Settings;

public class NullableExpectedWorkHoursSettings
{
	public bool Enabled { get; set; }
	public double? Hours { get; set; }
}
