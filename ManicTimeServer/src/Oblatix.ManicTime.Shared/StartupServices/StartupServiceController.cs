/*
 * Starts the services one after another and records each one that started. At shutdown it stops
 * the recorded ones, last first, under one shared deadline, so stopping only affects what a start
 * recorded.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>Starts the startup services in their registration order and stops the started ones in reverse.</summary>
public class StartupServiceController
{
	private readonly IStartupService[] _services;
	private readonly List<IStartupService> _started = new();

	public StartupServiceController(IEnumerable<IStartupService> services)
	{
		_services = services.ToArray();
	}

	public async Task<StartupServiceStartResult> StartAllServicesAsync(CancellationToken cancellationToken)
	{
		foreach (var service in _services)
		{
			using (Profiler.Task("StartupServiceController.Start " + service.GetType().Name))
			{
				var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
				// Recorded before the ExitApp check so a service that ends the start is still
				// stopped; a service whose start throws is never recorded.
				_started.Add(service);
				if (result == StartupServiceStartResult.ExitApp)
				{
					return result;
				}
			}
		}

		return StartupServiceStartResult.Continue;
	}

	public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// One deadline for all stops together, not per service; the caller's token also cancels
		// it.
		cancellationTokenSource.CancelAfter(timeout);

		for (int i = _started.Count - 1; i >= 0; i--)
		{
			try
			{
				await _started[i].StopAsync(cancellationTokenSource.Token).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// A failing stop is logged and the earlier services are still stopped.
				ApplicationLog.WriteError(ex);
			}
		}

		// Emptied so a second call stops nothing twice.
		_started.Clear();
	}
}
