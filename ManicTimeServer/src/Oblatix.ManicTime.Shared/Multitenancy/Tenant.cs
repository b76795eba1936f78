namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>Whose data the current work sees: one user's (<see cref="UserId"/>) with multitenancy on, or everybody's (null).</summary>
public record Tenant(int? UserId)
{
	/// <summary>
	/// A null user id means no filtering; TenantAccessor gives this when nothing is set.
	/// </summary>
	public static Tenant All { get; } = new((int?)null);
}
