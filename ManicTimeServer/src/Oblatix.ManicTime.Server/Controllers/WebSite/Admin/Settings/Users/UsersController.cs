/*
 * Serves the admin user-management endpoints under ui-api/users. They list users with their teams
 * and translated server roles, create, rename, delete, archive and restore users, refresh names of
 * Windows-type users through the user service, lock a user for a password reset, send activation
 * or reset mails, and change a user's email. Most write endpoints run the same gate in order: a
 * read-only check through ModifyNotAllowed, often joined with the service's CanEditUsers flag,
 * that ends the request with an empty result; then an EditTeams assertion; only then do they touch
 * data. User results are built by UsersHandler_UserModel.Create, using the allowed operations that
 * the user service computes for the current request user taken from RequestStore. ChangeUserEmail
 * gates differently: it checks the authentication type and demo mode, then asserts
 * EditServerRoles.
 */
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Users
{
    /// <summary>
    /// Every action below adds its own route segment to this prefix, for example
    /// ui-api/users/create.
    /// </summary>
    [Route("ui-api/users")]
    public class UsersController : Controller
    {
        /// <summary>
        /// Injected collaborators, set once in the constructor and never reassigned; _requestStore
        /// supplies the id of the user making the current request.
        /// </summary>
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly IUserService _userService;
        private readonly IUserDatabase _userDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly IAuthorizer _authorizer;
        private readonly TokenGenerator _tokenGenerator;
        private readonly UserCache _userCache;
        private readonly Mailer _mailer;
        private readonly MailUrlBuilder _mailUrlBuilder;
        private readonly RequestStore _requestStore;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly TranslationCache _translationCache;

        public UsersController(
            ServerRoleDatabase serverRoleDatabase,
            IUserService userService,
            IUserDatabase userDatabase,
            TeamDatabase teamDatabase,
            IAuthorizer authorizer,
            TokenGenerator tokenGenerator,
            UserCache userCache,
            Mailer mailer,
            MailUrlBuilder mailUrlBuilder,
            RequestStore requestStore,
            GlobalAppSettings globalAppSettings,
            TranslationCache translationCache)

        {
            _serverRoleDatabase = serverRoleDatabase;
            _userService = userService;
            _userDatabase = userDatabase;
            _teamDatabase = teamDatabase;
            _authorizer = authorizer;
            _tokenGenerator = tokenGenerator;
            _userCache = userCache;
            _mailer = mailer;
            _mailUrlBuilder = mailUrlBuilder;
            _requestStore = requestStore;
            _globalAppSettings = globalAppSettings;
            _translationCache = translationCache;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get()
        {
            // The listing has no read-only check, since it changes nothing; it only asserts
            // EditTeams before any data is read.
            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            // Deleted users are dropped here and materialised once, because the array is used both
            // for the allowed-operations lookup and for building the dictionary.
            var users = (await _userDatabase.GetAllUsersAsync()).Where(a => !a.Deleted).ToArray();
            // The result is indexed by UserId on the next line, so it needs an entry for each user
            // in the array.
            var allowedOperationsByUser = await _userService.GetAllowedOperationsAsync(users, _requestStore.User.UserId);
            // The set-password URL is passed as null, so the listing never exposes lock-secret
            // links; ToDictionary throws if two non-deleted users share a UserId.
            var viewModelByUserId = users.ToDictionary(a => a.UserId, a => UsersHandler_UserModel.Create(a.UserId, a.Username, a.DisplayName, null, a.ActiveStatus, a.UserType, a.MailError, _requestStore.User.UserId, allowedOperationsByUser[a.UserId]));

            var teams = await _teamDatabase.GetAllAsync();

            // Indexing viewModelByUserId by member id assumes that every team member is among the
            // non-deleted users loaded above.
            foreach (var team in teams)
            {
                foreach (var member in team.Members)
                {
                    // Guards against adding a team name twice. For example, if two teams are both
                    // named "Sales" and share a member, that member lists "Sales" once.
                    if (!viewModelByUserId[member.UserId].Teams.Contains(team.Name))
                    {
                        viewModelByUserId[member.UserId].Teams.Add(team.Name);
                    }
                }
            }


            // ConfigureAwait(false) lets the rest of the method continue on any thread; nothing
            // below depends on the request context.
            var translation = await _translationCache.GetTranslationAsync(false).ConfigureAwait(false);
            var roleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync();
            foreach (var member in roleMembers)
            {
                // The label is looked up under a key built as "administration.permissions." plus
                // the role's TranslationKey. GetValueOrDefault yields the default value when the
                // key is missing, and that value is still added to Roles.
                viewModelByUserId[member.MemberId].Roles.Add(translation.Mapper.GetValueOrDefault($"administration.permissions.{ServerRole.Get(member.ResourceRoleKey.RoleId).TranslationKey}"));
            }

            return viewModelByUserId.Values.ToArray();
        }

        
        [Authorize]
        [HttpPost]
        [Route("refreshAllNamesFromAd")]
        public async Task RefreshAllNamesFromAd()
        {
            // A true result means the caller is in a read-only mode. The action then returns
            // without doing anything and without an error.
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            // Only users whose UserType equals "Windows", ignoring case, are passed on; the
            // Deleted flag is not filtered here.
            var users = (await _userDatabase.GetAllUsersAsync()).Where(a => a.UserType.EqualsIgnoringCase("Windows"));

            await _userService.UpdateNamesFromActiveDirectoryAsync(users);
        }

        
        [Authorize]
        [HttpPost]
        [Route("refreshSingleNameFromAd")]
        public async Task RefreshSingleNameFromAd(int userId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            // Loads at most the one requested id. If the user is missing or not a Windows user, an
            // empty sequence is handed to the service.
            var users = (await _userDatabase.GetUsersAsync(CancellationToken.None, userId)).Where(a => a.UserType.EqualsIgnoringCase("Windows"));
        
            await _userService.UpdateNamesFromActiveDirectoryAsync(users);
        }
        
        [Authorize]
        [HttpPost]
        [Route("renameUser")]
        public async Task RenameUser(int userId, string name)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            // Renaming also needs the service to allow user editing; otherwise the call is a
            // silent no-op.
            if (isReadOnly||!_userService.CanEditUsers)
            {
                return;
            }


            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            // SingleOrDefault gives null for an unknown id and throws if the query returns more
            // than one row.
            var user = (await _userDatabase.GetUsersAsync(CancellationToken.None, userId)).SingleOrDefault();

            if (user != null)
            {
                // A null name is stored as an empty display name; the username and UserKey are
                // carried over unchanged.
                await _userDatabase.SaveAsync(user.Update(user.Username, name ?? string.Empty,user.UserKey));
            }
        }
        
        [Authorize]
        [HttpPost]
        [Route("delete")]
        public async Task Delete(int userId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly||!_userService.CanEditUsers)
            {
                return;
            }
            


            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
            await _userService.DeleteAsync(userId);
        }

        [Authorize]
        [HttpPost]
        [Route("create")]
        public async Task<IActionResult> Create(string username, string name, int roleId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly || !_userService.CanEditUsers)
            {
                return new ObjectResult(null);
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
            // Input is validated only after authorization, so an unauthorised caller is stopped
            // before anything else is checked.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(name))
            {
                return new ObjectResult(null);
            }

            // Accepts only roles that have a DisplayOrder, the same set GetRoles offers. A role
            // without a DisplayOrder, or an unknown id, returns an empty result and no user is
            // created.
            if (ServerRole.All.Where(a => a.DisplayOrder.HasValue).All(a => a.ServerRoleId != roleId))
            {
                return new ObjectResult(null);
            }

            // Read before creation and compared with roleId after the user exists.
            var defaultRoleId = _globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();

            // A freshly generated token is passed as the last argument of the user source.
            var userSource = _userService.CreateUserSource(username, name, null, null, null, _tokenGenerator.Generate());

            // A source that fails its email check is rejected with an empty result before any user
            // is stored.
            if (!userSource.ValidateEmail())
            {
                return new ObjectResult(null);
            }

            var user = await _userService.CreateUserAsync(userSource);

            // A user created with the default role gets no explicit role-membership row; only a
            // non-default role is added.
            if (roleId != defaultRoleId)
            {
                // The server resource key uses an empty string as its id.
                await _serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(new ResourceKey(ResourceType.Server, ""), roleId), CancellationToken.None, user.UserId);
            }

            var allowedOperations = await _userService.GetAllowedOperationsAsync(user, _requestStore.User.UserId);

            // The stored lock secret is unprotected so that the set-password URL returned to the
            // admin carries the plain value.
            var lockSecret = LockSecretProtector.Unprotect(user.LockSecret);

            return new ObjectResult(UsersHandler_UserModel.Create(user.UserId, user.Username, user.DisplayName, _mailUrlBuilder.GetSetPasswordUrl(lockSecret), user.ActiveStatus, user.UserType, user.MailError, _requestStore.User.UserId, allowedOperations));
        }
        
        [Authorize]
        [HttpPost]
        [Route("sendActivationMail")]
        public async Task<IActionResult> SendActivationMail(int userId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly || !_userService.CanEditUsers)
            {
                return new ObjectResult(null);
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
            var appSettings = _globalAppSettings.GetSnapshot();
            // Unlike the read-only gate, disabled mailing is treated as an error and throws rather
            // than returning an empty result.
            if (appSettings.GetEmail() == null)
            {
                throw new System.Security.SecurityException("Send activation mail was requested but mailing is disabled.");
            }
            
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId))).SingleOrDefault();
            // Throws both when no user matches the id and when the user has no lock secret.
            if(user?.LockSecret == null)
            {
                throw new System.Security.SecurityException("Send activation mail was requested but user is not locked.");
            }

            var lockSecret = LockSecretProtector.Unprotect(user.LockSecret);
            
            // The status chooses the mail. NotActivated sends an activation mail, PasswordReset
            // sends the locked-user reset mail, and any other status throws.
            switch (user.ActiveStatus)
            {
                case ActiveStatuses.NotActivated:
                    await _mailer.SendActivationMailAsync(user.UserId, user.Username, lockSecret, CancellationToken.None);
                    break;    
                case ActiveStatuses.PasswordReset:
                    await _mailer.SendPasswordResetMailForLockedUserAsync(user.UserId, user.Username, lockSecret, CancellationToken.None);
                    break;
                    
                default:
                    throw new System.Security.SecurityException("Send activation mail was requested but user has invalid status.");
            }
            
    

            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        [Authorize]
        [HttpGet]
        [Route("getByUsername")]
        public async Task<IActionResult> GetByUsername(string username)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly)
            {
                return new ObjectResult(null);
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);
            // Checked after authorization; a null or empty username yields an empty result, as
            // does an unknown user below.
            if(string.IsNullOrEmpty(username))
            {
                return new ObjectResult(null);
            }

            var user = await _userService.GetAsync(_userService.CreateUserSource(username));

            if (user == null)
            {
                return new ObjectResult(null);
            }

            var allowedOperations = await _userService.GetAllowedOperationsAsync(user, _requestStore.User.UserId);


            // A set-password URL is included only when the user still has a non-empty lock secret;
            // otherwise the field is null.
            return new ObjectResult(UsersHandler_UserModel.Create(user.UserId, user.Username, user.DisplayName, string.IsNullOrEmpty(user.LockSecret) ? null : _mailUrlBuilder.GetSetPasswordUrl(LockSecretProtector.Unprotect(user.LockSecret)), user.ActiveStatus, user.UserType, user.MailError, _requestStore.User.UserId, allowedOperations));
        }

        [Authorize]
        [HttpGet]
        [Route("getRoles")]
        public async Task<object> GetRoles()
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);


            // Used to mark the default role in the list below.
            var defaultRoleId = _globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId();



            var translation = await _translationCache.GetTranslationAsync(false).ConfigureAwait(false);

            // Only roles with a DisplayOrder are returned. For the default role the translated
            // name gets " (default)" appended and IsDefault is true; every other role has
            // IsDefault null rather than false.
            return ServerRole.All.Where(a => a.DisplayOrder.HasValue).Select(a => new Roles.RoleModel()
            {
                RoleId = a.ServerRoleId.ToString(),
                Name = a.ServerRoleId == defaultRoleId ? $"{translation.Mapper.GetValueOrDefault($"administration.permissions.{ServerRole.Get(a.ServerRoleId).TranslationKey}")} (default)" : translation.Mapper.GetValueOrDefault($"administration.permissions.{ServerRole.Get(a.ServerRoleId).TranslationKey}"),
                Users = null,
                IsDefault = a.ServerRoleId == defaultRoleId ? true : null

            }).ToArray();
        }


        [Authorize]
        [HttpPost]
        [Route("resetpassword")]
        public async Task<IActionResult> ResetPassword(int userId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly || !_userService.CanEditUsers)
            {
                return new ObjectResult(null);
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            // The user is read from the cache, not the database; an id missing from the cache
            // gives an empty result.
            var user = _userCache.Get(userId);

            if (user == null)
            {
                return new ObjectResult(null);
            }

            // The new secret is kept in plain form, so the URL below is built from it directly,
            // with no unprotect step as Create needs.
            var lockSecret = _tokenGenerator.Generate();

            user = await _userService.LockUserAsync(new ManicTimeUser(user.Username, user.DisplayName, lockSecret));

            // The service can return null when the lock does not succeed; the caller then gets an
            // empty result.
            if (user == null)
            {
                return new ObjectResult(null);
            }


            var allowedOperations = await _userService.GetAllowedOperationsAsync(user, _requestStore.User.UserId);


            return new ObjectResult(UsersHandler_UserModel.Create(user.UserId, user.Username, user.DisplayName, _mailUrlBuilder.GetSetPasswordUrl(lockSecret), user.ActiveStatus, user.UserType, user.MailError, _requestStore.User.UserId, allowedOperations));
        }

        [HttpPost]
        [Authorize]
        [Route("changeEmail")]
        public async Task<IActionResult> ChangeUserEmail(int userId, string email, CancellationToken cancellationToken)
        {
            var appSettings = _globalAppSettings.GetSnapshot();


            // Email can only be changed under ManicTime authentication outside demo mode;
            // otherwise the caller gets 403 before any authorization check.
            if (appSettings.AuthenticationType() != "ManicTime" || appSettings.DemoEnabled())
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            // This endpoint asserts EditServerRoles instead of EditTeams and skips the read-only
            // check that the other write endpoints use.
            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles);

            await _userService.ChangeUserEmailAsync(userId, email, cancellationToken);

            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        



        [Authorize]
        [HttpPost]
        [Route("archiveUser")]
        public async Task ArchiveUser(int userId, bool keepUserAsAdministrator)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly || !_userService.CanEditUsers)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            var serverUser =
                (await _userDatabase.GetUsersAsync(CancellationToken.None, userId)).SingleOrDefault();

            // A missing user ends the action silently, because the condition below then fails.
            var userExists = serverUser is not null;

            // The user service decides whether the current request user may archive this user.
            if (userExists && await _userService.CheckAllowedOperationsAsync(serverUser, _requestStore.User.UserId, ServerUserOperation.Archive))
            {
                // Administrator membership is removed before the archived state is saved, unless
                // the caller asks to keep the user as an administrator.
                if (!keepUserAsAdministrator)
                {
                    await _serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), CancellationToken.None, serverUser.UserId);
                }
                await _userDatabase.SaveAsync(serverUser.Archive());
            }

        }

        [Authorize]
        [HttpPost]
        [Route("restoreUserFromArchive")]
        public async Task RestoreUserFromArchive(int userId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly || !_userService.CanEditUsers)
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            var serverUser =
                (await _userDatabase.GetUsersAsync(CancellationToken.None, userId)).SingleOrDefault();

            var userExists = serverUser is not null;

            // Restoring uses the Unarchive operation check; roles removed during archiving are not
            // re-added here.
            if (userExists && await _userService.CheckAllowedOperationsAsync(serverUser, _requestStore.User.UserId, ServerUserOperation.Unarchive))
            {
                await _userDatabase.SaveAsync(serverUser.RestoreFromArchive());
            }

        }

        [Authorize]
        [HttpGet]
        [Route("isUserCountBelowLicenseLimit")]
        public async Task<ActionResult> IsUserCountBelowLicenseLimit(int userId)
        {
            var isReadOnly = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed);

            if (isReadOnly || !_userService.CanEditUsers)
            {
                // In read-only mode, or when users can't be edited, this answers with Forbid,
                // where the other write endpoints return an empty result.
                return Forbid();
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams);

            var isBelow = await _userService.IsUserCountBelowLicenseLimitAsync();

            // The boolean from the service is written as the JSON body.
            return Json(isBelow);
        }
    }
}
