namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>Read-only lines of text (<see cref="Labels"/>), e.g. URLs to copy, with a help text.</summary>
public record ConnectionLabelsField(string Name, string Label, string? DependsOn, object? DependsOnValue, string[] Labels, string? Help)
	: ConnectionField(Name, Label, DependsOn, DependsOnValue);
