/*
 * Declares the authorization queries for the signed-in user: yes/no checks, asserting variants
 * that return no value, lists of allowed operations, resource ids as strings, and a choice made
 * from a given users array. Each kind of check comes with and without a ResourceKey.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>What the signed-in user (<see cref="Host.RequestStore.User"/>) may do, from the server roles of its member.</summary>
public interface IAuthorizer
{
	Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default);

	Task<bool> IsAuthorizedAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken = default);

	Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default);

	Task AssertAuthorizationAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken = default);

	Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken = default);

	Task<Operation[]> GetAuthorizedOperationsAsync(ResourceKey resourceKey, CancellationToken cancellationToken = default);

	/// <summary>
	/// Ids come back as strings; GetAuthorizedTeamIdsAsync parses the team ones to integers.
	/// </summary>
	Task<string[]> GetAuthorizedResourceIdsAsync(ResourceType resourceType, Operation operation, CancellationToken cancellationToken = default);

	Task<ServerUser[]> GetAuthorizedUsersAsync(ResourceKey resourceKey, Operation operation, ServerUser[] users, CancellationToken cancellationToken = default);
}
