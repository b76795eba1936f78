/*
 * Carries one DataConnectionAdapter, set at construction and read-only afterwards, for database
 * work.
 */
namespace Oblatix.ManicTime.Server;

public class ServerDatabaseContext
{
	public ServerDatabaseContext(DataConnectionAdapter dataConnectionAdapter)
	{
		DataConnectionAdapter = dataConnectionAdapter;
	}

	public DataConnectionAdapter DataConnectionAdapter { get; }
}
