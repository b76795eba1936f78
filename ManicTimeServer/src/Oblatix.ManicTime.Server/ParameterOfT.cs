/*
 * A named parameter holding a typed value, passed unchanged to a linq2db DataParameter.
 */
using LinqToDB.Data;

namespace Oblatix.ManicTime.Server;

public class Parameter<T> : Parameter
{
	public Parameter(string name, T value)
		: base(name)
	{
		Value = value;
	}

	public T Value { get; }

	public override DataParameter ToDataParameter()
	{
		return new DataParameter(Name, Value);
	}
}
