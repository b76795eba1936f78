namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>A property to set (<see cref="Action"/> null) or to delete (<see cref="Action"/> "delete").</summary>
public class V3TimelinePropertyUpdateResource
{
	public string Name { get; set; } = "";

	public string? Value { get; set; }

	public string? ValueHash { get; set; }

	public string? Action { get; set; }
}
