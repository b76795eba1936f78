using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared;

public static class TaskExtensions
{
	/// <summary>Lets the task run on without waiting for it; its error is written to the application log.</summary>
	public static void Forget(this Task task)
	{
		// The continuation runs only on fault, so Exception is set; a cancelled task is not
		// logged.
		task.ContinueWith(a => ApplicationLog.WriteError(a.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
	}
}
