/*
 * Exercises the desktop-client API on the shared server: it walks the links of the API home,
 * checks client settings for media-type negotiation and ETags, and checks that posting client
 * state needs a named environment.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>What desktop clients read and report besides timelines: client settings and client state.</summary>
[Collection(ServerCollection.Name)]
public class ClientApiTests
{
	private readonly ServerProcess _server;

	public ClientApiTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task Every_link_of_the_api_home_answers_its_resource()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		using var home = await _server.SendApiAsync(HttpMethod.Get, "api", token);

		// Each property of links is a name and a relative URL; every one except the two skipped is
		// fetched with GET.
		foreach (var (name, link) in (JObject)JObject.Parse(await home.Content.ReadAsStringAsync())["links"]!)
		{
			// the token and the client state are posted (GetTokenAsync above, the client state test below)
			if (name is not ("token" or "clientState"))
			{
				using var resource = await _server.SendApiAsync(HttpMethod.Get, (string)link!, token);
				// The message names the link, its status and its content type, so a failing link
				// can be identified.
				Assert.True(resource.Content.Headers.ContentType?.MediaType == ServerProcess.ApiMediaType, $"{name}: {resource.StatusCode} {resource.Content.Headers.ContentType}");
			}
		}
	}

	[Fact]
	public async Task Client_settings_answer_in_the_accepted_api_media_type_and_not_modified_for_the_etag_they_gave()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		using var settings = await _server.SendApiAsync(HttpMethod.Get, "api/clientSettings", token);
		// Sent by hand with the same Accept and token plus the ETag of the first answer, which
		// must yield 304.
		var again = new HttpRequestMessage(HttpMethod.Get, "api/clientSettings");
		again.Headers.Accept.ParseAdd(ServerProcess.ApiMediaType);
		again.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		again.Headers.IfNoneMatch.Add(settings.Headers.ETag!);
		using var notModified = await _server.Client.SendAsync(again);
		var listing = new HttpRequestMessage(HttpMethod.Get, "api/clientSettings");
		// Accepting both the API media type and plain JSON, the server must still choose the API
		// media type for the answer.
		listing.Headers.Accept.ParseAdd(ServerProcess.ApiMediaType + ", application/json");
		listing.Headers.Authorization = again.Headers.Authorization;
		using var listed = await _server.Client.SendAsync(listing);

		Assert.Equal(HttpStatusCode.OK, settings.StatusCode);
		Assert.Equal(ServerProcess.ApiMediaType, listed.Content.Headers.ContentType?.MediaType);
		Assert.NotNull(JObject.Parse(await settings.Content.ReadAsStringAsync())["server"]);
		Assert.Equal(HttpStatusCode.NotModified, notModified.StatusCode);
	}

	[Fact]
	public async Task Client_state_is_taken_from_a_client_that_names_its_environment_only()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		var state = new { stopwatchState = new { tags = "Project A, Task 1", startTime = "2026-12-10T10:00:00+00:00" } };

		using var saved = await _server.SendApiAsync(HttpMethod.Post, "api/clientState", token, state);
		// Differs from the call before only by environmentId: null; without a named environment
		// the state is refused with 400 instead of 204.
		using var anonymousEnvironment = await _server.SendApiAsync(HttpMethod.Post, "api/clientState", token, state, environmentId: null);

		Assert.Equal(HttpStatusCode.NoContent, saved.StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, anonymousEnvironment.StatusCode);
	}
}
