namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>Any of <see cref="Options"/>, the values of <see cref="Selected"/> chosen.</summary>
public record ConnectionMultiSelect(string Name, string Label, string? DependsOn, object? DependsOnValue, ConnectionOption[] Options, object[] Selected, string? Help)
	: ConnectionField(Name, Label, DependsOn, DependsOnValue);
