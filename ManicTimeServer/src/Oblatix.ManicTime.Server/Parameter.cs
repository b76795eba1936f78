/*
 * A named query parameter that turns itself into a linq2db DataParameter.
 */
using LinqToDB.Data;

namespace Oblatix.ManicTime.Server;

public abstract class Parameter
{
	protected Parameter(string name)
	{
		Name = name;
	}

	public string Name { get; }

	public abstract DataParameter ToDataParameter();
}
