namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The tracker deployment file (ManicTimeTrackerSettings.json) made on the setup page: client settings the tracker starts with.</summary>
public class DeploymentFileDto : ClientSettingsDto
{
}
