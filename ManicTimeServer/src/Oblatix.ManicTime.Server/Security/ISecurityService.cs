using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The startup service of the authentication type in use: with the addadmin command it makes the administrator and
/// ends the application. <see cref="SecurityServiceModule"/> registers the one that applies.
/// </summary>
public interface ISecurityService : IStartupService
{
	/// <summary>
	/// No-op stop, since these services act only at startup.
	/// </summary>
	Task IStartupService.StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
