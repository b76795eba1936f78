/*
 * Runs an action with services resolved from a new Autofac lifetime scope. The scope, with the
 * services it created, is disposed once the action's task ends.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Web.ScopedTasks;

public class ScopedTaskRunner : IScopedTaskRunner
{
	private readonly IContainer _container;

	public ScopedTaskRunner(IContainer container)
	{
		_container = container;
	}

	public Task ExecuteAsync<T>(Func<T, Task> action, CancellationToken cancellationToken)
		where T : notnull
	{
		// The one-service form resolves the scope itself as the second argument and ignores it.
		return ExecuteAsync<T, ILifetimeScope>((service, _) => action(service), cancellationToken);
	}

	public async Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> action, CancellationToken cancellationToken)
		where T1 : notnull
		where T2 : notnull
	{
		// Cancellation is checked only before the scope opens; the action itself gets no token.
		cancellationToken.ThrowIfCancellationRequested();
		await using var scope = _container.BeginLifetimeScope();
		await action(scope.Resolve<T1>(), scope.Resolve<T2>()).ConfigureAwait(false);
	}
}
