/*
 * Runs notification cleanup once at startup and then once a day on a timer, and cancels runs in
 * flight when stopped.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.Logging;
using System.Timers;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationStartupService : IStartupService
{
    private readonly NotificationService _notificationService;
    private readonly ILogger<NotificationStartupService> _logger;
    private CancellationTokenSource? _cancellationTokenSource;
    private System.Timers.Timer? _notificationTimer;
    /// <summary>
    /// One day in milliseconds, the unit System.Timers.Timer expects.
    /// </summary>
    private readonly double _checkInterval = TimeSpan.FromDays(1).TotalMilliseconds;

    public NotificationStartupService(
        NotificationService notificationService,
        ILoggerFactory loggerFactory)
    {
        _notificationService = notificationService;
        _logger = loggerFactory.CreateLogger<NotificationStartupService>();
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Linked to the startup token, so cancelling either that token or this source through
        // StopAsync cancels the cleanup runs.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _notificationTimer = new System.Timers.Timer(_checkInterval);
        _notificationTimer.Elapsed += NotificationTimer_Elapsed;
        _notificationTimer.Start();

        // The first cleanup starts at once and is not awaited, so startup reports Done right away.
        _notificationService
            .DeleteOldNotificationsAsync(_cancellationTokenSource.Token)
            .Forget();

        return Task.FromResult(StartupServiceStartResult.Done);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The timer is disposed first so that no further Elapsed events are raised before the
        // token is cancelled.
        _notificationTimer?.Dispose();
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();

        return Task.FromResult(true);
    }

    private void NotificationTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            // StartAsync sets the token source before it starts the timer, so the source exists
            // whenever this handler runs.
            _notificationService
                .DeleteOldNotificationsAsync(_cancellationTokenSource!.Token)
                .Forget();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while deleting old notifications");
        }
    }
}
