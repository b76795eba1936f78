/*
 * Builds the user and team picker for analytics, scoped to what the caller may see. Get picks one
 * of three scopes: anyone with ViewTimelines sees all teams and all users with active timelines. A
 * caller with team-scoped rights sees those teams and their members. Anyone else sees only
 * themselves, and Teams stays null. Each scope passes its users to GetUserTeamModelsAsync, which
 * looks up devices, applies timeline privacy, names each device and drops deleted users. Users and
 * teams are sorted by name.
 */
using Autofac.Core;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Team = Oblatix.ManicTime.Shared.Teams.Team;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.UserTeam;

public class DeviceModel
{
	public string Name { get; set; }
	public string Id { get; set; }
	public bool IsServerTagTimeline { get; set; }
}

public class TeamViewModel
{
    public string TeamId { get; set; }
    public string Name { get; set; }
}

[Route("ui-api/analytics/userTeam")]
public class UserTeamController : Controller
{
	private readonly CommonReportingQueries _commonReportingQueries;
	private readonly TeamDatabase _teamDatabase;
	private readonly RequestStore _requestStore;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly IAuthorizer _authorizer;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly TimelinesViewHelper _timelinesViewHelper;

	public UserTeamController(
        CommonReportingQueries commonReportingQueries,
        TeamDatabase teamDatabase,
        RequestStore requestStore,
        ServerTagTimelineService serverTagTimelineService,
        IAuthorizer authorizer,
        GlobalAppSettings globalAppSettings,
        TimelinesViewHelper timelinesViewHelper)
	{
		_commonReportingQueries = commonReportingQueries;
		_teamDatabase = teamDatabase;
		_requestStore = requestStore;
		_serverTagTimelineService = serverTagTimelineService;
		_authorizer = authorizer;
		_globalAppSettings = globalAppSettings;
		_timelinesViewHelper = timelinesViewHelper;
	}

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get()
    {
        // This global check decides the branch: true means no team filtering at all.
        var canViewAllTimelines = await _authorizer.IsAuthorizedAsync(Operation.ViewTimelines);

        if (canViewAllTimelines)
        {
            var allTeams = await _teamDatabase.GetAllAsync(CancellationToken.None);
            TeamViewModel[] teams = allTeams.Select(a =>
            new TeamViewModel { TeamId = a.TeamId.ToString(), Name = a.Name })
                .OrderBy(a => a.Name).ToArray();

            var allUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync();
            var serverUsers = (await GetUserTeamModelsAsync(allUsers, CancellationToken.None)).ToArray();
            

            UserViewModel[] users = serverUsers.OrderBy(a => a.Name).ToArray();

            return new UserTeamModel
            {
                Users = users,
                Teams = teams,
            };
        }
        else
        {
            // These are the teams the caller may view timelines for without holding the global
            // right; none falls through to the self-only branch.
            var authorizedTeamIds = await _authorizer.GetAuthorizedTeamIdsAsync(Operation.ViewTimelines);
            if (authorizedTeamIds.Any())
            {
				var allTeams = await _teamDatabase.GetAllAsync(CancellationToken.None);
				// Keeps only stored teams whose ID is among the authorized IDs.
				Team[] authorizedTeams = allTeams.Where(a => authorizedTeamIds.Any(c => c == a.TeamId)).ToArray();
                TeamViewModel[] teams = authorizedTeams.Select(a =>
                        new TeamViewModel { TeamId = a.TeamId.ToString(), Name = a.Name })
                    .OrderBy(a => a.Name).ToArray();
				// A user in several authorized teams appears once here, collapsed by Distinct as
				// TeamMember's equality defines it.
				TeamMember[] members = authorizedTeams.SelectMany(a => a.Members).Distinct().ToArray();
				var allUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync();
				
                // A user is kept if they belong to an authorized team, or if they are the caller
                // and the member list has at least one entry.
                var serverUsers = allUsers.Where(a => members.Any(
                    c => c.UserId == a.UserId || 
                        a.UserId == _requestStore.User.UserId))
                    ;
                var userTeamModels = (await GetUserTeamModelsAsync(serverUsers, CancellationToken.None)).ToArray();
				UserViewModel[] users = userTeamModels.OrderBy(a => a.Name).ToArray();

                return new UserTeamModel
                {
                    Users = users,
                    Teams = teams,
                };
            }
            else
            {
                var allUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync();
                // Without any viewing rights the list is cut to the caller's own entry, and Teams
                // is left unset in the result.
                var serverUsers = allUsers.Where(a => a.UserId == _requestStore.User.UserId);

                var userTeamModels = (await GetUserTeamModelsAsync(serverUsers, CancellationToken.None)).ToArray();

                UserViewModel[] users = userTeamModels.OrderBy(a => a.Name).ToArray();

                return new UserTeamModel
                {
                    Users = users
                };
            }
        }
    }
    
    /// <summary>
    /// Turns report users into view models, attaching each user's visible devices.
    /// </summary>
    private async Task<UserViewModel[]> GetUserTeamModelsAsync(
        IEnumerable<CommonReportUser> serverUsers, CancellationToken cancellationToken)
    {
        var sources = await _commonReportingQueries.GetDevicesAsync(cancellationToken: cancellationToken);

        // The current environment's ID goes to both the device-name helper and the server-tag
        // check.
        DeviceInfo deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();
        
        return serverUsers
            .Where(a => a.Status != ServerUserStatus.Deleted)
            .Select(u => {

            var devices = sources
                .Where(a => a.Timelines.Any(a => a.Owner.UserId == u.UserId  && (a.Owner.UserId == _requestStore.User.UserId || !a.IsPrivate)))
                .Select(s => new DeviceModel
                {
					Id = s.Timelines.First().EnvironmentId,
					Name = _timelinesViewHelper.GetDeviceName(s.Timelines.First().EnvironmentId, deviceInfo.EnvironmentId, () => s.DeviceName),
					IsServerTagTimeline = s.Timelines.Any(a => _serverTagTimelineService.IsServerTagTimeline(a.EnvironmentId, a.SchemaName, deviceInfo.EnvironmentId))
				}).OrderBy(a => a.IsServerTagTimeline).ThenBy(a => a.Name).ToArray();

            return  new UserViewModel
            {
                UserId = u.UserId.ToString(),
                Name = u.DisplayName,
                Devices = devices.Length > 1 ? devices : Array.Empty<DeviceModel>()
            };
        }).ToArray();
    }
}

public class UserTeamModel
{
    public UserViewModel[] Users { get; set; }
    public TeamViewModel[] Teams { get; set; }
}

public class
    UserViewModel
{
    public string UserId { get; set; }
    public string Name { get; set; }
    public DeviceModel[] Devices { get; set; }
}
