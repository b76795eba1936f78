/*
 * Takes over every command linq2db runs on a connection it is attached to, on the sync and async
 * paths for non-query, scalar and reader commands. All six overrides go through one generic
 * ExecuteAsync. That method opens a log context, runs the command, records the rows affected or
 * the error, and returns the value wrapped in Some, so linq2db uses it instead of running the
 * command itself. The synchronous overrides wrap the direct call in a finished task and block on
 * the result.
 */
using System.Data;
using System.Data.Common;
using LinqToDB.Common;
using LinqToDB.Interceptors;

namespace Oblatix.ManicTime.Server.Database.Logging;

/// <summary>Runs each command of a <see cref="DataConnectionAdapter"/> inside a <see cref="DatabaseCommandLogContext"/>: the database command log, when enabled, lists it.</summary>
public class DatabaseCommandLogInterceptor : CommandInterceptor
{
	/// <summary>
	/// A single shared instance. It holds no state, so one object can serve every connection.
	/// </summary>
	public static readonly DatabaseCommandLogInterceptor Instance = new();

	public override Option<int> ExecuteNonQuery(CommandEventData eventData, DbCommand command, Option<int> result)
	{
		return ExecuteAsync(nameof(command.ExecuteNonQuery), command, () => Task.FromResult(command.ExecuteNonQuery()), a => a).GetAwaiter().GetResult();
	}

	public override Task<Option<int>> ExecuteNonQueryAsync(CommandEventData eventData, DbCommand command, Option<int> result, CancellationToken cancellationToken)
	{
		return ExecuteAsync(nameof(command.ExecuteNonQuery), command, () => command.ExecuteNonQueryAsync(cancellationToken), a => a);
	}

	public override Option<object?> ExecuteScalar(CommandEventData eventData, DbCommand command, Option<object?> result)
	{
		return ExecuteAsync(nameof(command.ExecuteScalar), command, () => Task.FromResult(command.ExecuteScalar())).GetAwaiter().GetResult();
	}

	public override Task<Option<object?>> ExecuteScalarAsync(CommandEventData eventData, DbCommand command, Option<object?> result, CancellationToken cancellationToken)
	{
		return ExecuteAsync(nameof(command.ExecuteScalar), command, () => command.ExecuteScalarAsync(cancellationToken));
	}

	public override Option<DbDataReader> ExecuteReader(CommandEventData eventData, DbCommand command, CommandBehavior commandBehavior, Option<DbDataReader> result)
	{
		return ExecuteAsync(nameof(command.ExecuteReader), command, () => Task.FromResult(command.ExecuteReader(commandBehavior))).GetAwaiter().GetResult();
	}

	public override Task<Option<DbDataReader>> ExecuteReaderAsync(CommandEventData eventData, DbCommand command, CommandBehavior commandBehavior, Option<DbDataReader> result, CancellationToken cancellationToken)
	{
		return ExecuteAsync(nameof(command.ExecuteReader), command, () => command.ExecuteReaderAsync(commandBehavior, cancellationToken));
	}

	private static async Task<Option<T>> ExecuteAsync<T>(string commandType, DbCommand command, Func<Task<T>> executeAsync, Func<T, int>? rowsAffected = null)
	{
		using var context = DatabaseCommandLogContext.Create(commandType, command);
		try
		{
			T value = await executeAsync().ConfigureAwait(false);
			// Only the non-query overrides pass a converter, so scalar and reader commands are
			// logged with zero rows affected.
			context.SetRowsAffected(rowsAffected?.Invoke(value) ?? 0);
			return Option<T>.Some(value);
		}
		catch (Exception e)
		{
			context.SetError(e);
			// The original exception is rethrown after it is recorded. The using still disposes
			// the context, so failed commands are logged as well.
			throw;
		}
	}
}
