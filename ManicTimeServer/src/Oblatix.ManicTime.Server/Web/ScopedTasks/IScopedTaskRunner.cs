namespace Oblatix.ManicTime.Server.Web.ScopedTasks;

/// <summary>Runs work outside a request with services of a lifetime scope of its own, as a request would get them.</summary>
public interface IScopedTaskRunner
{
	/// <summary>
	/// The scope is disposed when the action's task completes, so resolved services must not be
	/// kept after that.
	/// </summary>
	Task ExecuteAsync<T>(Func<T, Task> action, CancellationToken cancellationToken)
		where T : notnull;

	Task ExecuteAsync<T1, T2>(Func<T1, T2, Task> action, CancellationToken cancellationToken)
		where T1 : notnull
		where T2 : notnull;
}
