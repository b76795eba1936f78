using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
  public class UserService : IUserService
  {
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly TenantScopeFactory _tenantScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly LicenseReader _licenseReader;
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    public bool CanEditUsers => true;

    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator, TenantScopeFactory tenantScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider)
    {
      _userDatabase = userDatabase;
      _serverRoleDatabase = serverRoleDatabase;
      _teamDatabase = teamDatabase;
      _leaveService = leaveService;
      _leaveTypeDatabase = leaveTypeDatabase;
      _windowsUserFinder = windowsUserFinder;
      _timelineService = timelineService;
      _passwordHasher = passwordHasher;
      _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
      _globalAppSettings = globalAppSettings;
      _logger = logger;
      _tokenGenerator = tokenGenerator;
      _tenantScopeFactory = tenantScopeFactory;
      _multitenancySettings = multitenancySettings;
      _notificationService = notificationService;
      _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
      await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Remove any deleted user IDs from User.DeletedAt relationships
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
      foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken))
      {
        // Get deleted users recorded in DeletedUser
        var deletedByUsers = await _userDatabase.GetDeletedUsersAsync(user.Id, cancellationToken);

        if (deletedByUsers.Length > 0)
        {
          foreach (var deletedByUser in deletedByUsers)
          {
            var deletedUser = await _userDatabase.GetAsync(deletedByUser.DeletedUserId, cancellationToken);

            var dateStr = deletedByUser.DeletionDate == null ? "" : $" ({deletedByUser.DeletionDate:d MMM yyyy})";

            _logger.LogInformation($"UserId {user.Id} ({user.DisplayName}): Removing from deleted user {deletedUser.Id} {deletedUser.Username}{dateStr}");
          }

          await _userDatabase.DeleteAllDeletedUsersAsync(user.Id, cancellationToken);
        }
      }
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
      var domain = _windowsUserFinder.DomainName;

      foreach (var user in users)
      {
        if (string.IsNullOrWhiteSpace(domain) || user.Username.StartsWith($"{domain}\\", StringComparison.CurrentCultureIgnoreCase))
        {
          try
          {
            var adUser = _windowsUserFinder.GetFromUsername(user.Username);

            if (adUser != null)
            {
              if (user.DisplayName != adUser.DisplayName)
              {
                _logger.LogInformation($"UserId {user.Id} {user.Username}: Updating DisplayName from '{user.DisplayName}' to '{adUser.DisplayName}'");
                user.DisplayName = adUser.DisplayName;
              }

              if (user.FirstName != adUser.FirstName)
              {
                _logger.LogInformation($"UserId {user.Id} {user.Username}: Updating FirstName from '{user.FirstName}' to '{adUser.FirstName}'");
                user.FirstName = adUser.FirstName;
              }

              if (user.LastName != adUser.LastName)
              {
                _logger.LogInformation($"UserId {user.Id} {user.Username}: Updating LastName from '{user.LastName}' to '{adUser.LastName}'");
                user.LastName = adUser.LastName;
              }

              if (user.Email != adUser.Email)
              {
                _logger.LogInformation($"UserId {user.Id} {user.Username}: Updating Email from '{user.Email}' to '{adUser.Email}'");
                user.Email = adUser.Email;
              }

              // rename if username changed in AD
              if (!string.Equals(user.Username, adUser.Username, StringComparison.CurrentCultureIgnoreCase))
              {
                _logger.LogInformation($"UserId {user.Id} {user.Username}: Updating Username from '{user.Username}' to '{adUser.Username}'");
                user.Username = adUser.Username;
              }
            }
          }
          catch (Exception ex)
          {
            _logger.LogError(ex, "Failed to update from Active Directory, username " + user.Username);
          }
        }

        try
        {
          await _userDatabase.UpdateAsync(user, cancellationToken);
        }
        catch (Exception ex)
        {
          _logger.LogError(ex, $"Failed to update user Id {user.Id} {user.Username}");
        }
      }
    }


    /// <summary>
    /// Check for users with the same username using different cases. And rename the duplicate user's username.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
      var users = (await _userDatabase.GetAllUsersAsync(cancellationToken)).ToList();

#pragma warning disable CA1309 // compare should be case insensitive to match the database
      var duplicates = users.GroupBy(u => u.Username, StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1);

      foreach (var group in duplicates)
      {
        var orderedGroup = group.OrderBy(d => !d.IsPrimary() && !d.IsBuiltInAdministrator() ? 1 : 0) // primary and built-in users first
                                .ThenBy(d => d.LastLogin == null ? 1 : 0)   // never logged in last
                                .ThenByDescending(d => d.LastLogin)         // logged in recently first
                                .ThenByDescending(d => d.WhenCreated);      // recently created first

        foreach (var user in orderedGroup.Skip(1))
        {
          var adUser = _windowsUserFinder.GetFromUsername(user.Username);

          if (adUser != null)
          {
            _logger.LogInformation($"UserId {user.Id} '{user.Username}': Changing username to '{adUser.Username}' and the AD user was found");
            user.Username = adUser.Username;
          }
          else
          {
            var renamed = false;

            for (var i = 1; i <= 1000; i++)
            {
              if (user.Username.EndsWith($"-{i}"))
                break;

              var nextName = user.Username + $"-{i}";

              var occupied = await _userDatabase.GetAsync(nextName, cancellationToken);
              if (occupied == null)
              {
                _logger.LogInformation($"UserId {user.Id} '{user.Username}': Changing username to '{nextName}'");
                user.Username = nextName;
                renamed = true;
                break;
              }
            }

            if (!renamed)
              throw new Exception($"Unable to rename user '{user.Username}'");
          }

          await _userDatabase.UpdateAsync(user, cancellationToken);
        }
      }
#pragma warning restore CA1309
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
      var newUsers = new List<ServerUser>();

      foreach (var userSource in userSources)
      {
        var result = await GetOrCreateUserAsync(userSource, cancellationToken);

        if (result.IsNewlyCreated)
          newUsers.Add(result.User);
      }

      if (newUsers.Count > 0)
        _logger.LogInformation("Create users " + string.Join(", ", newUsers.Select(u => u.Username + " " + u.Source)));

      return newUsers.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
      if (string.IsNullOrEmpty(userSource.Username))
        throw new WebsiteException("Username is empty");

      using (await _getOrCreateUserLock.LockAsync(userSource.Username))
      {
        // Validate username
        if (userSource.Source == AccountSource.Website)
        {
          var error = ServerUser.ValidateUsername(userSource.Username);
          if (error != null)
            throw new WebsiteException(error);
        }
        else
        {
          if (userSource.Username.Length > ServerUser.MaxUsernameLength)
            throw new WebsiteException($"Invalid username. Username longer than {ServerUser.MaxUsernameLength} characters. UserName: {userSource.Username}");
        }

        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);

        var result = UserRecordLinker.GetOrCreateFromUserSource(allUsers, userSource, () => _tokenGenerator.GetFormattedToken());

        if (result.User.Id == 0)
        {
          result.User.DisplayName = userSource.DisplayName;
          result.User.Email = userSource.Email;
          result.User.FirstName = userSource.FirstName;
          result.User.LastName = userSource.LastName;
          result.User.Teams = userSource.Teams;
          result.User.TreatAppOverlapsAsIdle_EnableOverride = true;

          await _teamDatabase.EnsureExistsAsync(result.User.Teams, cancellationToken);
          await CreateUserAsync(result.User, cancellationToken);
        }
        else
        {
          if (result.User.IsDisabled())
          {
            // reject disabled multi-tenancy accounts
            if (_multitenancySettings.MultitenancyEnabled)
            {
              var loggedInUserSource = _tenantScopeFactory.GetScope()?.LoggedInUserSource;
              if (loggedInUserSource != null && loggedInUserSource.Source == userSource.Source && loggedInUserSource.Username == userSource.Username)
              {
                _logger.LogInformation($"Logging in user Id {result.User.Id}, {result.User.Username} when DisabledAt is {result.User.DisabledAt}");
              }
              else
              {
                _logger.LogInformation($"Not logging in user Id {result.User.Id}, {result.User.Username} when DisabledAt is {result.User.DisabledAt}");
                return result;
              }
            }
            else
            {
              _logger.LogInformation($"Logging in user Id {result.User.Id}, {result.User.Username} when DisabledAt is {result.User.DisabledAt}");
            }
          }

          await _userDatabase.UpdateLastLoginAsync(result.User.Id, cancellationToken);
        }

        return result;
      }
    }

    /// <summary>
    /// Fetch an enabled user.
    /// </summary>
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
      var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
      return allUsers.FirstOrDefault(u => !u.IsDisabled() && u.Source == userSource.Source && u.Username.ToUpperInvariant() == userSource.Username.ToUpperInvariant());
    }

    public async Task<ServerUser?> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
      var userCount = await _userDatabase.GetUserCountAsync(cancellationToken);
      var legalUserLimit = _licenseReader.LicenseParameter.UserLimit;

      if (userCount + 1 > legalUserLimit)
      {
        var admin = (await _userDatabase.GetAllUsersAsync(cancellationToken)).FirstOrDefault(u => u.IsPrimary());
        await _notificationService.NotifySuperAdminThatUserLimitIsReachedAsync(admin, legalUserLimit, null);

        return null;
      }

      // check for user limit
      var userSourceCount = await _userDatabase.GetSourceUserCountAsync(user.Source, cancellationToken);
      var userSourceLimit = _globalAppSettings.ExternalUserLimit;

      if (user.Source != AccountSource.Website && userSourceCount + 1 > userSourceLimit)
      {
        var admin = (await _userDatabase.GetAllUsersAsync(cancellationToken)).FirstOrDefault(u => u.IsPrimary());
        await _notificationService.NotifySuperAdminThatUserLimitIsReachedAsync(admin, userSourceLimit, user.Source);

        return null;
      }

      var userId = await _userDatabase.CreateAsync(user, cancellationToken);

      var newUser = await _userDatabase.GetAsync(userId, cancellationToken);

      // check for DevOpsManager permissions
      var serverRoles = await _serverRoleDatabase.GetServerRoles(cancellationToken);
      if (!string.IsNullOrWhiteSpace(user.Username) && ManicTimeNames.DefaultSystemVariables.Contains(user.Username, StringComparison.CurrentCultureIgnoreCase))
        if (serverRoles.All(role => role.AccountName != user.Username))
          await _serverRoleDatabase.AddServerRole(new ServerRole { AccountName = user.Username }, cancellationToken);

      // create all leave, so users don't have to a record yet, to use sick-leave status
      _leaveService.CreateLeaveForUser(newUser.Id);

      return newUser;
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
      var foundUser = await GetAsync(user, cancellationToken)
        ?? throw new WebsiteException("User not found");

      // load enable timelines
      await _timelineService.GetUnblockedPublicTimelines(foundUser.Id, cancellationToken);
      return foundUser;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
      var foundUser = await GetAsync(user, cancellationToken)
        ?? throw new WebsiteException("User not found");

      if (!foundUser.DisabledAt.HasValue)
        throw new WebsiteException("User is not disabled");

      await _timelineService.BlockShareTimelinesAsync(foundUser.Id, cancellationToken);
      await _screenshotsDiagnosticsService.UsersDeletedAsync(new[] { foundUser.Id }, cancellationToken);

      return foundUser;
    }
  }
}
