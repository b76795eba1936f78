/*
 * Two themes, Default and Dark; Default is the zero value.
 */
namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public enum Themes
{
	Default,
	Dark
}
