namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// TenantScopeFactory reads Enabled each time it creates a user's scope.
/// </summary>
public interface IMultitenancySettings
{
	/// <summary>Whether every user sees only its own data (setting multitenancy.enabled).</summary>
	bool Enabled { get; }
}
