/*
 * Members carry no explicit values, so they are numbered from zero in declaration order, and
 * inserting or reordering one changes the numbers of those after it.
 */
namespace Oblatix.ManicTime.Server.Security;

/// <summary>What a server role allows its members to do.</summary>
public enum Operation
{
	UiAccess,
	UiReportsAccess,
	ApiAccess,
	ViewTimelines,
	EditServerRoles,
	EditTeams,
	EditTimelines,
	RenameEnvironment,
	EditTagCombinationLists,
	CreateSetup,
	EditSettings,
	EditWorktimeSettings,
	EditGeneralSettings,
	EditScreenshotsSettings,
	EditEmailReportsSettings,
	EditServerFolders,
	EditSharedReportsSettings,
	ViewInvoices,
	ManagePlugins,
	ViewSystemNotifications,
	EditContent,
	EditLeave,
	ModifyNotAllowed
}
