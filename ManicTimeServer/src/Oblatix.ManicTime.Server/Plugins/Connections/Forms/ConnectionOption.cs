namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A choice of a radio or multi-select field: what is shown and the value it stands for.</summary>
public record ConnectionOption(string Label, object Value);
