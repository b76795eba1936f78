namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>
/// A field of a <see cref="ConnectionForm"/>, sent with its <see cref="Type"/> (the field class without "Connection");
/// when <see cref="DependsOn"/> names another field, it is shown only while that field has <see cref="DependsOnValue"/>.
/// </summary>
public abstract record ConnectionField(string Name, string Label, string? DependsOn, object? DependsOnValue)
{
	/// <summary>
	/// Strips the 10-character "Connection" prefix, e.g. ConnectionTextField sends "TextField" and
	/// ConnectionRadio sends "Radio". A subclass named without that prefix still loses its first 10
	/// characters, and a name shorter than 10 throws.
	/// </summary>
	public string Type => GetType().Name["Connection".Length..];
}
