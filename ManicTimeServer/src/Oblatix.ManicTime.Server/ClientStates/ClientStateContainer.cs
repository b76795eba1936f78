/*
 * Keeps the latest reported state of each client in memory, one entry per user and environment, in
 * a thread-safe dictionary. Set overwrites an entry and stamps it with the current UTC time.
 * GetAll and Get first drop entries not updated for over an hour.
 */
namespace Oblatix.ManicTime.Server.ClientStates
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Oblatix.ManicTime.Server.Resources;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.SystemInformation;

    public class ClientStateContainer
    {
        private readonly ConcurrentDictionary<ClientStateKey, ClientState> _clientStates = new ConcurrentDictionary<ClientStateKey, ClientState>();

        public void Set(int userId, SystemEnvironment environment, StopwatchStateResource stopwatchState) 
        {
            var key = new ClientStateKey(userId, environment.EnvironmentId);
            var value = new ClientState(userId, environment, stopwatchState, DateTime.UtcNow);
            // A repeated report for the same user and environment replaces the earlier entry.
            _clientStates[key] = value;
        }


        public void Clear() => _clientStates.Clear();
        
        
        public IEnumerable<ClientState> GetAll()  
        {
            RemoveOld();
            return _clientStates.Values;
        }


        public ClientState? Get(int ownerId, string environmentId)
        {
            RemoveOld();
            return _clientStates.GetValueOrDefault(new ClientStateKey(ownerId, environmentId));
        }


        private void RemoveOld()
        {
            var currentUtcTime = DateTime.UtcNow;
            // Example: an entry updated at 10:00 is still returned at 11:00 but is removed on a
            // read at 11:00:01.
            _clientStates.RemoveRange(_clientStates.Where(a => currentUtcTime - a.Value.UpdatedUtcTime > TimeSpan.FromHours(1)));
        }
    }
}
