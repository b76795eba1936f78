/*
 * Reports database initialization as Started when the startup arguments set InitDb, and as Skipped
 * otherwise. Neither start nor stop does any work itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Database
{
    public class ServerDatabaseInitializationService : IStartupService
    {
        private readonly ServerStartupArguments _startupArguments;

        public ServerDatabaseInitializationService(ServerStartupArguments startupArguments)
        {
            _startupArguments = startupArguments;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_startupArguments.InitDb ? StartupServiceStartResult.Started : StartupServiceStartResult.Skipped);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping has nothing to release, so it completes at once.
            return Task.FromResult(true);
        }
    }
}
