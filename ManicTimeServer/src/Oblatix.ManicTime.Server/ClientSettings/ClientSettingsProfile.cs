namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>Client settings JSON (<see cref="Content"/>) for the users in <see cref="UserIds"/>, or for everyone else when it is null.</summary>
public record ClientSettingsProfile(string Id, string? Name, IReadOnlyCollection<int>? UserIds, string? Content, bool Enabled = true);
