/*
 * Deletes old screenshots through ScreenshotsDeleteService once at start and again on every tick
 * of a repeating one-day timer, and awaits neither run. StopAsync stops the timer and cancels the
 * linked token source whose token every run receives.
 */
using System.Timers;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Deletes the screenshots older than "screenshots.keepDays" at start, then daily.</summary>
public class ScreenshotsStartupService : IStartupService
{
	private readonly ScreenshotsDeleteService _screenshotsDeleteService;
	private readonly ILogger<ScreenshotsStartupService> _logger;
	private CancellationTokenSource? _cancellationTokenSource;
	private System.Timers.Timer? _deleteTimer;
	/// <summary>
	/// One day in milliseconds is 86,400,000, so the first timer run comes a day after start.
	/// </summary>
	private readonly double _deleteInterval = TimeSpan.FromDays(1).TotalMilliseconds;

	public ScreenshotsStartupService(ScreenshotsDeleteService screenshotsDeleteService, ILoggerFactory loggerFactory)
	{
		_screenshotsDeleteService = screenshotsDeleteService;
		_logger = loggerFactory.CreateLogger<ScreenshotsStartupService>();
	}

	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// Linked, so runs are cancelled when either the startup token or StopAsync cancels.
		_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		_deleteTimer = new System.Timers.Timer(_deleteInterval);
		_deleteTimer.Elapsed += DeleteTimer_Elapsed;
		_deleteTimer.Start();

		// The first run begins now, and StartAsync returns Done without waiting for it.
		_screenshotsDeleteService
			.DeleteOldScreenshotsAsync(_cancellationTokenSource.Token)
			.Forget();

		return Task.FromResult(StartupServiceStartResult.Done);
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_deleteTimer?.Dispose();
		_cancellationTokenSource?.Cancel();
		_cancellationTokenSource?.Dispose();

		return Task.FromResult(true);
	}

	private void DeleteTimer_Elapsed(object? sender, ElapsedEventArgs e)
	{
		// Only exceptions thrown before the call returns its task reach this catch; the task
		// itself goes to Forget.
		try
		{
			_screenshotsDeleteService
				.DeleteOldScreenshotsAsync(_cancellationTokenSource!.Token)
				.Forget();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error while deleting old screenshots");
		}
	}
}
