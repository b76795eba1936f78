namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>The tenant of the current flow of work (request, task), set by <see cref="TenantScopeFactory"/>.</summary>
public class TenantAccessor
{
	/// <summary>
	/// A value set here flows into awaited and child work, never back to callers.
	/// </summary>
	private readonly AsyncLocal<Tenant?> _tenant = new();

	public Tenant Tenant
	{
		get => _tenant.Value ?? Tenant.All;
		internal set => _tenant.Value = value;
	}
}
