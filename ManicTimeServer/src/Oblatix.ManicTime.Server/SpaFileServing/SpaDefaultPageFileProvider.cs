/*
 * Wraps another file provider and, only for the default page when the request has a path base,
 * reads the page as text. It then replaces the first base href with the path base plus a slash and
 * serves the result from memory. All other files, directory listings and change watching go
 * straight to the wrapped provider. The path base comes from the current HTTP context, so the
 * rewrite is done per request.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.SpaFileServing;

/// <summary>
/// The SPA's files; in its default page the &lt;base href&gt; is set to the path base of the current request, so the SPA
/// finds its files and routes when the server runs under a virtual directory.
/// </summary>
public class SpaDefaultPageFileProvider : IFileProvider
{
	/// <summary>
	/// Matches the opening of a base tag up to the end of its href value, in any case; the rest of
	/// the tag is left as it was.
	/// </summary>
	private static readonly Regex BaseHref = new("<base\\s+href=\"[^\"]*\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private readonly IFileProvider _files;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly string _defaultPage;

	public SpaDefaultPageFileProvider(IFileProvider files, IHttpContextAccessor httpContextAccessor, string defaultPage)
	{
		_files = files;
		_httpContextAccessor = httpContextAccessor;
		_defaultPage = defaultPage;
	}

	public IFileInfo GetFileInfo(string subpath)
	{
		IFileInfo file = _files.GetFileInfo(subpath);
		string? pathBase = _httpContextAccessor.HttpContext?.Request.PathBase.Value;
		// Without a request or a path base, or for any other file, the stored file is served
		// unchanged; the default page name is compared ignoring case.
		if (!file.Exists || string.IsNullOrEmpty(pathBase) || !string.Equals(subpath, _defaultPage, StringComparison.OrdinalIgnoreCase))
		{
			return file;
		}

		string page;
		using (var reader = new StreamReader(file.CreateReadStream()))
		{
			page = reader.ReadToEnd();
		}

		// Only the first match is replaced; e.g. path base /mt turns <base href="/"> into <base
		// href="/mt/">. A page with no base tag is served with its text unchanged, re-encoded as
		// UTF-8.
		return new PageFileInfo(file, Encoding.UTF8.GetBytes(BaseHref.Replace(page, $"<base href=\"{pathBase}/\"", 1)));
	}

	public IDirectoryContents GetDirectoryContents(string subpath)
	{
		return _files.GetDirectoryContents(subpath);
	}

	public IChangeToken Watch(string filter)
	{
		return _files.Watch(filter);
	}

	private sealed class PageFileInfo : IFileInfo
	{
		private readonly IFileInfo _file;
		private readonly byte[] _content;

		public PageFileInfo(IFileInfo file, byte[] content)
		{
			_file = file;
			_content = content;
		}

		public bool Exists => true;
		/// <summary>
		/// The length of the rewritten bytes, not of the file on disk, so it matches what
		/// CreateReadStream returns.
		/// </summary>
		public long Length => _content.Length;
		public string? PhysicalPath => null;
		public string Name => _file.Name;
		public DateTimeOffset LastModified => _file.LastModified;
		public bool IsDirectory => false;

		public Stream CreateReadStream()
		{
			return new MemoryStream(_content, false);
		}
	}
}
