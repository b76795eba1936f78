/*
 * Lists teams and creates or updates them for the web settings screens, with team data held in
 * TeamDatabase. Listing checks for the EditTeams operation and returns each team's ID, name and
 * member count. Saving may return -1 early, checks EditTeams, builds or loads the team, replaces
 * its members with those parsed from user IDs, and returns the saved team's ID.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.Teams;

public class TeamModel
{
    public int TeamId { get; set; }
    public string Name { get; set; }
    public int Count { get; set; }
}

[Route("ui-api/teams")]
public class TeamsController : Controller
{
    private readonly TeamDatabase _teamDatabase;
    private readonly UsersParsingService _usersParsingService;
    private readonly IAuthorizer _authorizer;

    public TeamsController(TeamDatabase teamDatabase,
        UsersParsingService usersParsingService,
        IAuthorizer authorizer)
    {
        _teamDatabase = teamDatabase;
        _usersParsingService = usersParsingService;
        _authorizer = authorizer;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams,
            cancellationToken);

        Team[] teams = await _teamDatabase.GetAllAsync(cancellationToken);
        return new TeamsModel
        {
            TeamWithUsers = teams.Select(a =>
                    new TeamModel { TeamId = a.TeamId, Name = a.Name, Count = a.Members.Length })
                .ToArray()
        };
    }

    [Authorize]
    [HttpPost]
    [Route("saveTeam")]
    public async Task<int> SaveTeam(int? teamId, string name, string[] userIds)
    {
		// A missing user list ends the save with -1 before any authorization check or database
		// access.
		if (userIds == null)
		{
			return -1;        
        }

		// A caller who holds ModifyNotAllowed gets -1 and nothing is saved, even if they may also
		// edit teams.
		var isOperationModifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);
        if (isOperationModifyNotAllowed)
		{
			return -1;        
		}

        await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

		// A null teamId creates a new team, while a given ID loads the stored team and renames it.
		Team team = teamId == null ? Team.CreateNew(name) : (await _teamDatabase.GetAsync(teamId.Value)).UpdateName(name);

		// The parsed list replaces the team's members rather than adding to them.
		team = team.SetMembers(_usersParsingService.ParseTeamMembers(userIds));
        team = await _teamDatabase.SaveAsync(team);
        // The ID comes from the team SaveAsync returns, so a newly created team reports the ID it
        // was saved under.
        return team.TeamId;
    }
}

public class TeamsModel
{
    public TeamModel[] TeamWithUsers { get; set; }
}
