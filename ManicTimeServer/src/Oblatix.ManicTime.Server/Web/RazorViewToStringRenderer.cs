using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>Renders a Razor view of the program ("/Views/{name}.cshtml") with a model to text, outside a request: the HTML of mails.</summary>
public class RazorViewToStringRenderer
{
	private readonly IRazorViewEngine _viewEngine;
	private readonly ITempDataProvider _tempDataProvider;
	private readonly IServiceProvider _serviceProvider;

	public RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceProvider serviceProvider)
	{
		_viewEngine = viewEngine;
		_tempDataProvider = tempDataProvider;
		_serviceProvider = serviceProvider;
	}

	public string RenderViewToString(string viewName, object model)
	{
		var httpContext = new DefaultHttpContext { RequestServices = _serviceProvider };
		var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
		// isMainPage true has the engine treat the view as a full page, so _ViewStart files apply
		// to it.
		var viewResult = _viewEngine.FindView(actionContext, viewName, isMainPage: true);
		if (!viewResult.Success)
		{
			// The message lists every location searched, which shows where the view was expected.
			throw new InvalidOperationException($"View '{viewName}' was not found (searched: {string.Join(", ", viewResult.SearchedLocations)}).");
		}

		using var writer = new StringWriter();
		var viewContext = new ViewContext(
			actionContext,
			viewResult.View,
			new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model },
			new TempDataDictionary(httpContext, _tempDataProvider),
			writer,
			new HtmlHelperOptions());
		// Blocks until rendering ends, so the writer is complete when it is read. The writer is
		// disposed only after its text is taken.
		viewResult.View.RenderAsync(viewContext).GetAwaiter().GetResult();
		return writer.ToString();
	}
}
