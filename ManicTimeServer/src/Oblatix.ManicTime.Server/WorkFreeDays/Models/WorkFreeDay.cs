namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>A day nobody is expected to work (a public holiday), with its name.</summary>
public record WorkFreeDay(DateOnly Date, string Name);
