namespace Oblatix.ManicTime.Shared.Users;

/// <summary>What the source of a user tells of it besides its name (the display name).</summary>
public record UserDetails(string? Name);
