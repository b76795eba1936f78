/*
 * Holds the databases, services and helpers that user management in this class relies on, all
 * supplied through the constructor and kept in read-only fields for the class's methods to share.
 * Besides these injected dependencies, the class creates one piece of state of its own: a keyed
 * asynchronous lock that is built once per instance. The constructor does no work beyond storing
 * its arguments, so a fully built instance is ready to use straight away.
 */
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
  public partial class UserService : IUserService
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
    /// <summary>
    /// Unlike the other fields, this lock is created here rather than injected, so each UserService
    /// instance has its own lock, shared by every call made on that instance and not by other
    /// instances. Its name ties it to getting or creating users.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    /// <summary>
    /// This is a constant, so any caller that checks it through IUserService always gets true for
    /// this implementation.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// Each argument is copied straight into its matching field with no checks, so a null argument
    /// is stored as null and only shows up later, when a method uses that field.
    /// </summary>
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
    }
  }
}
