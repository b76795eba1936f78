/*
 * Wraps each MVC action in a profiler task named after its controller class and action, e.g.
 * "HomeController.Index". For other descriptors it uses the action's display name.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Profiling;

/// <summary>Profiles each controller action as "Controller.Action".</summary>
public class ActionProfilerFilter : IAsyncActionFilter
{
	public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
	{
		string name = context.ActionDescriptor is ControllerActionDescriptor action
			? action.ControllerTypeInfo.Name + "." + action.ActionName
			: context.ActionDescriptor.DisplayName ?? "Action";

		using (Profiler.Task(name))
		{
			await next();
		}
	}
}
