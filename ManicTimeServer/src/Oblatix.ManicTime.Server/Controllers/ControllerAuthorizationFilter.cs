/*
 * Checks, before each MVC controller action runs, that the caller may perform the operations
 * required for that controller's full type name. Actions not bound to a controller are skipped. So
 * are controllers whose class-level route template is "privateapi" or starts with "privateapi/".
 * Otherwise the IAuthorizer is taken from the request's services and each required operation is
 * checked in order. The first refusal sets a ForbidResult and stops the loop.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers
{
	public class ControllerAuthorizationFilter : IAsyncAuthorizationFilter
	{
		public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
		{
			if (context.ActionDescriptor is not ControllerActionDescriptor desc)
			{
				return;
			}

			//if attribute with route is marked with filter exclusion string return
			var routeAttribute = desc.ControllerTypeInfo.GetCustomAttribute<RouteAttribute>();
			if (routeAttribute != null && (routeAttribute.Template == "privateapi" || routeAttribute.Template.StartsWith("privateapi/")))
			{
				return;
			}

			var service = context.HttpContext.RequestServices.GetRequiredService<IAuthorizer>();
			// The operation sequence is produced lazily, so operations after a refusal are never
			// generated or checked.
			foreach (var operation in GetRequiredOperations(desc.ControllerTypeInfo.FullName))
			{
				var isAuthorized = await service.IsAuthorizedAsync(operation, context.HttpContext.RequestAborted);
				if (!isAuthorized)
				{
					context.Result = new ForbidResult();
					break;
				}
			}
		}

		/// <summary>
		/// Maps a namespace prefix to operations; a controller in the Reports namespace, for
		/// example, yields UiAccess and then UiReportsAccess.
		/// </summary>
		private IEnumerable<Operation> GetRequiredOperations(string controllerName)
		{
			// Public website controllers require no operation, so the loop above makes no checks
			// and the action runs.
			if (controllerName.StartsWith("Oblatix.ManicTime.Server.Controllers.WebSite.Public."))
			{
				yield break;
			}

			if (controllerName.StartsWith("Oblatix.ManicTime.Server.Controllers.Api."))
			{
				yield return Operation.ApiAccess;
			}
			else
			{
				yield return Operation.UiAccess;
			}

			if (controllerName.StartsWith("Oblatix.ManicTime.Server.Controllers.WebSite.Reports."))
			{
				yield return Operation.UiReportsAccess;
			}
		}
	}
}
