/*
 * A step the controller starts in turn and later stops in reverse.
 */
namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
	Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

	Task StopAsync(CancellationToken cancellationToken);
}
