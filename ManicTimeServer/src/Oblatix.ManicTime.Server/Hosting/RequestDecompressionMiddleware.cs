/*
 * Swaps a compressed request body for a decompressing stream while later middleware runs, then
 * puts the original back.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Hosting;

/// <summary>Reads request bodies sent with Content-Encoding gzip or deflate as their decompressed content.</summary>
public class RequestDecompressionMiddleware
{
	private readonly RequestDelegate _next;

	public RequestDecompressionMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		string? encoding = context.Request.Headers[HeaderNames.ContentEncoding];
		// The header is trimmed and lower-cased before matching. A missing header, any other
		// value, or a list of several encodings leaves the request unchanged.
		Stream? decompressed = encoding?.Trim().ToLowerInvariant() switch
		{
			"gzip" or "x-gzip" => new GZipStream(context.Request.Body, CompressionMode.Decompress, leaveOpen: true),
			"deflate" => new DeflateStream(context.Request.Body, CompressionMode.Decompress, leaveOpen: true),
			_ => null
		};

		if (decompressed == null)
		{
			await _next(context);
			return;
		}

		Stream body = context.Request.Body;
		await using (decompressed)
		{
			context.Request.Body = decompressed;
			// The header and the length describe the compressed bytes, so both are removed. Later
			// readers see a decompressed stream of unknown length.
			context.Request.Headers.Remove(HeaderNames.ContentEncoding);
			context.Request.ContentLength = null;
			try
			{
				await _next(context);
			}
			finally
			{
				// The original body is restored before the decompressing stream is disposed.
				// leaveOpen keeps the original stream open for the server.
				context.Request.Body = body;
			}
		}
	}
}
