namespace Oblatix.ManicTime.Server.Database.Logging;

/// <summary>One logged database command: disposing it logs its elapsed time, rows affected and error.</summary>
public interface IDatabaseCommandLogContext : IDisposable
{
	/// <summary>
	/// Set this before disposal, because disposal is what logs it.
	/// </summary>
	void SetRowsAffected(int rowsAffected);

	void SetError(Exception error);
}
