/*
 * Whether custom work time settings belong to a user or a team.
 */
namespace Oblatix.ManicTime.Server.Settings;

public enum CustomWorkTimeSettingsOwnerType
{
	User,
	Team
}
