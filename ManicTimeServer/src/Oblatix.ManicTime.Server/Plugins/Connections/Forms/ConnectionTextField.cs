namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A line of text, filled with <see cref="Value"/>.</summary>
public record ConnectionTextField(string Name, string Label, string? DependsOn, object? DependsOnValue, string? Value)
	: ConnectionField(Name, Label, DependsOn, DependsOnValue);
