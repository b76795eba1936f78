/*
 * The assembly that this shared library's code is compiled into.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
	public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
