namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A form the web UI shows for setting up a plug-in connection: its fields and the buttons under them.</summary>
public record ConnectionForm(string Title, string? HelpUrl, ConnectionField[] Fields, ConnectionAction[]? Actions = null);
