namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>Sets the tenant of the current flow of work until the returned scope is disposed.</summary>
public class TenantScopeFactory
{
	private readonly TenantAccessor _tenantAccessor;
	private readonly IMultitenancySettings _multitenancySettings;

	public TenantScopeFactory(TenantAccessor tenantAccessor, IMultitenancySettings multitenancySettings)
	{
		_tenantAccessor = tenantAccessor;
		_multitenancySettings = multitenancySettings;
	}

	/// <summary>The user's own data with multitenancy on; everybody's otherwise.</summary>
	public IDisposable Create(int userId)
	{
		return Set(_multitenancySettings.Enabled ? new Tenant(userId) : Tenant.All);
	}

	/// <summary>Everybody's data.</summary>
	public IDisposable CreateAll()
	{
		return Set(Tenant.All);
	}

	private IDisposable Set(Tenant tenant)
	{
		// The previous tenant is restored on dispose, so scopes nest: disposing the inner one
		// returns to the outer one.
		var previous = _tenantAccessor.Tenant;
		_tenantAccessor.Tenant = tenant;
		return new Scope(() => _tenantAccessor.Tenant = previous);
	}

	private sealed class Scope : IDisposable
	{
		private Action? _restore;

		public Scope(Action restore)
		{
			_restore = restore;
		}

		public void Dispose()
		{
			// Exchange makes the restore run at most once, even when Dispose is called twice or
			// from two threads.
			Interlocked.Exchange(ref _restore, null)?.Invoke();
		}
	}
}
