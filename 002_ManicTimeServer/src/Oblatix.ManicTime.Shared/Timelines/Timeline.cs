namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A timeline a desktop client publishes: its key, the user who owns it and the environment (computer) it comes from.</summary>
public record Timeline(string TimelineKey, int OwnerId, string EnvironmentId);
