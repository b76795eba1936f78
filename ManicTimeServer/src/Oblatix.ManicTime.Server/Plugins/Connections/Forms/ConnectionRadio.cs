namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>One choice of <see cref="Options"/>, <see cref="Value"/> chosen.</summary>
public record ConnectionRadio(string Name, string Label, string? DependsOn, object? DependsOnValue, ConnectionOption[] Options, object? Value, string? Help)
	: ConnectionField(Name, Label, DependsOn, DependsOnValue);
