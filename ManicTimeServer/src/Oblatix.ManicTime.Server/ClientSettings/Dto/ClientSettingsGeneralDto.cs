/*
 * General client options, all nullable so an unset one stays out; EnsureApplicable drops the
 * section when every one is null. FromXmlDeploymentFile fills only AllowEditSettings.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "general" section of client settings.</summary>
public class ClientSettingsGeneralDto
{
	public bool? AllowEditSettings { get; set; }

	public bool? KeepUiRunningWhenClosed { get; set; }

	public bool? AlwaysRunMinimized { get; set; }

	public bool? StartWhenWindowsStarts { get; set; }

	public bool? ProcessMonitorEnabled { get; set; }

	public int? FirstDayOfWeek { get; set; }
}
