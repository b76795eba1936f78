/*
 * Runs the mail job on a quarter-hour schedule. A one-minute timer calls OnTimerElapsed, which
 * goes on only at minutes 0, 15, 30 and 45 of local time and only when no run is in progress. It
 * then resolves a Mailer in a new scope and awaits SendMailsAsync. StopAsync disposes the timer
 * and clears the field, which later ticks check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailerService : IStartupService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;

        private System.Timers.Timer _timer;
        private bool _isRunning;

        private readonly object _syncRoot = new object();

        public MailerService(IScopedTaskRunner scopedTaskRunner)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _timer.Elapsed += (sender, args) => OnTimerElapsed();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer.Start();
            return Task.FromResult(StartupServiceStartResult.OK);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            return Task.FromResult(true);
        }

        private async void OnTimerElapsed()
        {
            lock (_syncRoot)
            {
                // A tick after StopAsync sees the null timer and returns; _isRunning skips a
                // quarter-hour while the previous run is still going.
                if (_timer == null || _isRunning)
                    return;

                int currentMinute = DateTime.Now.Minute;
                // Minute 7 gives 7 % 15 = 7 and returns; minute 30 passes.
                if (currentMinute > 0 && currentMinute % 15 != 0)
                    return;

                _isRunning = true;
            }

            try
            {
                using (Profiler.NewTask("Mailer"))
                {
                    await _scopedTaskRunner.ExecuteAsync<Mailer>(mailer => mailer.SendMailsAsync(CancellationToken.None), CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                // The handler is async void, so an exception left uncaught would reach no caller;
                // it is logged instead.
                ApplicationLog.WriteError(e);
            }
            finally
            {
                // Reset in finally so a failed run does not block later ones.
                _isRunning = false;
            }
        }
    }
}
