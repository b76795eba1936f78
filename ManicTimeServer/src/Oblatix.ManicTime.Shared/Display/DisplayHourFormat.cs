/*
 * Chooses between a 12-hour and a 24-hour clock for display.
 */
namespace Oblatix.ManicTime.Shared.Display;

public enum DisplayHourFormat
{
	Hour12,
	Hour24
}
