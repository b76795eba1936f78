/*
 * Key for client states that compares by user id and environment id value, so keys built
 * separately for the same pair find the same entry.
 */
namespace Oblatix.ManicTime.Server.ClientStates
{
    public class ClientStateKey
    {
        public int UserId { get; }
        public string EnvironmentId { get; }


        public ClientStateKey(int userId, string environmentId)
        {
            UserId = userId;
            EnvironmentId = environmentId;
        }
        
        
        public override bool Equals(object? obj) => Equals(obj as ClientStateKey);

        /// <summary>
        /// The user id is multiplied by 397 before the XOR to mix the two parts; a null environment
        /// id hashes as 0.
        /// </summary>
        public override int GetHashCode() => UserId * 397 ^ (EnvironmentId?.GetHashCode() ?? 0);
        
        
        protected bool Equals(ClientStateKey? other) => other != null && UserId == other.UserId && string.Equals(EnvironmentId, other.EnvironmentId);
    }
}
