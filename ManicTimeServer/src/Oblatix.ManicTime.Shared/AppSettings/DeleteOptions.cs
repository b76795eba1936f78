/*
 * Options for deleting a setting; its only value is None.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public enum DeleteOptions
{
	None
}
