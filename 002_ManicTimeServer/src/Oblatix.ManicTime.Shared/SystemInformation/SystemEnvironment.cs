namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>The environment (computer) a desktop client runs in.</summary>
public class SystemEnvironment
{
	public SystemEnvironment(string environmentId)
	{
		EnvironmentId = environmentId;
	}

	public string EnvironmentId { get; }
}
