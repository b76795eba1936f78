using LinqToDB;
using LinqToDB.Data;

namespace Oblatix.ManicTime.Server;

/// <summary>A connection to the server database; each area adds its tables as properties in a part of its own.</summary>
public partial class DataConnectionAdapter : DataConnection
{
	public DataConnectionAdapter(DataOptions options)
		: base(options)
	{
	}

	/// <summary>
	/// Converts each Parameter to a data parameter, then runs the SQL as a non-query that returns
	/// the affected row count.
	/// </summary>
	public Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params Parameter[] parameters)
	{
		return this.ExecuteAsync(sql, cancellationToken, parameters.Select(a => a.ToDataParameter()).ToArray());
	}
}
