/*
 * Handles the web UI's account endpoints under ui-api/account: password login, setting a password
 * from a secret link, requesting a password-reset mail, checking a candidate password against
 * policy, and changing the signed-in user's password. Each action first gates on the configured
 * authentication type, and for most actions also on demo mode, through IsForbidden or a direct
 * comparison. It then reads users from the shared UserCache, verifies or validates passwords, and
 * hands persistence to IUserService. Login and change-password finish by issuing a cookie through
 * SignInAsync. Set-password requests choose the unlock path or the reset path by SetPasswordType,
 * and the same type decides which secret GetUser matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.PasswordPolicy;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login
{
    [Route("ui-api/account")]
    public class AccountController : Controller
    {
        private readonly IUserService _userService;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        /// <summary>
        /// Cached user list scanned by login and by both secret lookups; this controller only reads
        /// it.
        /// </summary>
        private readonly UserCache _userCache;
        private readonly TokenGenerator _tokenGenerator;
        private readonly Mailer _mailer;
        private readonly PasswordHasher _passwordHasher;
        private readonly PasswordValidator _passwordValidator;
        /// <summary>
        /// Holds the user of the current request; ChangePassword reads its Username, DisplayName
        /// and stored Password hash from here.
        /// </summary>
        private readonly RequestStore _requestStore;
        /// <summary>
        /// ResetPassword reads it through GetSnapshot to check the email setting.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;

        public AccountController(
            IUserService userService,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            UserCache userCache,
            TokenGenerator tokenGenerator,
            Mailer mailer,
            PasswordHasher passwordHasher,
            PasswordValidator passwordValidator,
            RequestStore requestStore,
            GlobalAppSettings globalAppSettings)
        {
            _userService = userService;
            _appSettingsSnapshot = appSettingsSnapshot;
            _userCache = userCache;
            _tokenGenerator = tokenGenerator;
            _mailer = mailer;
            _passwordHasher = passwordHasher;
            _passwordValidator = passwordValidator;
            _requestStore = requestStore;
            _globalAppSettings = globalAppSettings;
        }

        [Route("login")]
        [HttpPost]
        public async Task<IActionResult> Login([FromBody] LoginViewModel loginViewModel)
        {
            // Password login is refused unless the authentication type is ManicTime and demo mode
            // is off.
            if (IsForbidden())
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            // Empty fields, an unknown or locked user and a wrong password all give the same 401.
            if (!TryAuthenticate(loginViewModel, out ServerUser user))
            {
                return new StatusCodeResult(StatusCodes.Status401Unauthorized);
            }

            // The cookie carries the user's CookieSecret, as Base64, in a Hash claim.
            await SignInAsync(loginViewModel.RememberMe, user.UserKey, user.DisplayName,user.CookieSecret.ToBase64());
            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        [HttpGet]
        [Route("setPassword/{secret}")]
        public IActionResult SetPassword(string secret)
        {
            // Unlike Login, this lookup is also allowed under OpenIdConnect, so the set-password
            // page still loads there.
            if (IsForbidden() && _appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            // Matches only locked users by comparing the unprotected LockSecret with the link
            // secret, so a reset secret never matches here; SingleOrDefault throws if two users
            // match.
            var user = _userCache.Users.SingleOrDefault(a => a.LockSecret != null && LockSecretProtector.Unprotect(a.LockSecret) == secret);
            if (user == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            // Only the display name and username go back to the page.
            return new ObjectResult(new SetPasswordUser()
            {
                Name = user.DisplayName,
                Username = user.Username
            });
        }

        [HttpPost]
        [Route("setPassword/{secret}")]
        public async Task<IActionResult> SetPassword([FromBody] SetPasswordModel setPasswordModel, string secret)
        {
            // Only Windows authentication blocks this post; demo mode and the other types go on to
            // the lookup.
            if (_appSettingsSnapshot.AuthenticationType() == "Windows")
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            if(string.IsNullOrEmpty(secret))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest);
            }

            // The lookup runs before the type is checked, so a type such as 2 searches reset
            // secrets and then fails ValidateSetPasswordModel with 400.
            var user = GetUser(secret, setPasswordModel.SetPasswordType);
            if (user == null)
            {
                return new StatusCodeResult(StatusCodes.Status401Unauthorized);
            }

            if (!ValidateSetPasswordModel(setPasswordModel, user.Username))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest);
            }

            // Type 0 takes the lock-secret path; the only other value that passes validation, 1,
            // takes the reset path.
            if (setPasswordModel.SetPasswordType == 0)
            {
                await UnlockUserAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
            }
            else
            {
                await ResetUserPasswordAsync(setPasswordModel.Password, user, secret, CancellationToken.None);
            }

            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        [HttpPost]
        [Route("resetPassword")]
        public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordModel resetPasswordModel)
        {
            // Besides the login rule, the request is refused with 403 when GetEmail returns null.
            if(IsForbidden() || _globalAppSettings.GetSnapshot().GetEmail() == null)
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            if(string.IsNullOrEmpty(resetPasswordModel?.Email))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest);
            }

            // The email is lowercased and sent with a fresh token and the local time; a null
            // result from the service gives 401 and no mail is sent.
            var result = await _userService.ForgetPasswordAsync(new ManicTimeUser(
                resetPasswordModel.Email.ToLower(),
                _tokenGenerator.Generate(),
                DateTime.Now), CancellationToken.None);

            if (result == null)
            {
                return new StatusCodeResult(StatusCodes.Status401Unauthorized);
            }

            // The mail uses the username and reset secret from the service's result, not the email
            // in the request.
            await _mailer.SendPasswordResetMailForForgottenPasswordAsync(result.Username, result.PasswordResetSecret, CancellationToken.None);

            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        [HttpPost]
        [Route("validatePassword")]
        public IActionResult ValidatePassword([FromBody] ValidatePasswordModel validatePasswordModel)
        {
            // Same gate as the GET setPassword, so the set-password page can check policy under
            // OpenIdConnect too.
            if (IsForbidden() && _appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            // Only reports the policy result; nothing is stored.
            var passwordResult = _passwordValidator.Validate(validatePasswordModel.Password, validatePasswordModel.Username);

            return new ObjectResult(new ValidatePasswordResponseModel()
            {
                Success = passwordResult.Success,
                Message = passwordResult.Message
            });
        }

        [HttpPost]
        [Authorize]
        [Route("changePassword")]
        public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordModel changePasswordModel)
        {
            if (IsForbidden())
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden);
            }

            // An empty or mismatched new password and confirmation gives 400 before any policy or
            // hash check.
            if(!ValidatePasswordAndPasswordConfirm(changePasswordModel.Password, changePasswordModel.ConfirmPassword))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest);
            }

            // Both checks run before either is tested, so one response can report the old-password
            // and policy outcomes together.
            var passwordResult = _passwordValidator.Validate(changePasswordModel.Password, _requestStore.User.Username);
            var oldPasswordValidation = _passwordHasher.VerifyHashedPassword(_requestStore.User.Password, changePasswordModel.OldPassword);

            if (!passwordResult.Success || !oldPasswordValidation)
            {
                return new ObjectResult(new ChangePasswordResponseModel()
                {
                    OldPasswordSuccess = oldPasswordValidation,
                    PasswordSuccess = passwordResult.Success,
                    PasswordValidationMessage = passwordResult.Message
                });
            }

            // Reads the current cookie's persistence, so the re-issued cookie keeps the same
            // remember-me choice.
            var auth = await HttpContext.AuthenticateAsync(ServerAuthenticationSchemes.Cookies);
            var isCurrentCookiePersistent = auth.Properties.IsPersistent;

            // Stores the new password with two fresh tokens; the CookieSecret of the returned user
            // goes into the new cookie.
            var user = await _userService.ResetPasswordHardAsync(new ManicTimeUser(
                 _requestStore.User.Username,
                 _requestStore.User.DisplayName,
                 changePasswordModel.Password,
                 _tokenGenerator.Generate(),
                 _tokenGenerator.Generate(),
                 null,
                 null), CancellationToken.None);

            // Signing in again replaces the current cookie with one that carries the returned
            // CookieSecret.
            await SignInAsync(isCurrentCookiePersistent, user.UserKey, user.DisplayName, user.CookieSecret.ToBase64());

            // On success the body is empty, while a failed check returns
            // ChangePasswordResponseModel.
            return new ObjectResult(null);
        }

        private bool TryAuthenticate(LoginViewModel loginViewModel, out ServerUser user)
        {
            user = null;
            // The null-conditional checks also turn a null model into false.
            if (string.IsNullOrEmpty(loginViewModel?.Username) || string.IsNullOrEmpty(loginViewModel?.Password))
            {
                return false;
            }

            // The username is lowercased before it is compared with UserKey, so "Ann" and "ann"
            // select the same key; users with a LockSecret are skipped.
            user = _userCache.Users.SingleOrDefault(a => a.UserKey == loginViewModel.Username.ToLower() && a.LockSecret == null);
            if (user == null)
            {
                return false;
            }

            // If the hash does not verify, the method returns false, but user stays set to the
            // found record; Login ignores it in that case.
            return _passwordHasher.VerifyHashedPassword(user.Password, loginViewModel.Password);
        }

        /// <summary>
        /// Expiry example: with rememberMe true the cookie expires 30 days from now. With
        /// rememberMe false it lasts web.authentication.cookieDuration seconds, so 3600 gives one
        /// hour, and with no setting it falls back to 86400 seconds (24 hours).
        /// </summary>
        private async Task SignInAsync(bool rememberMe, string userKey, string displayName, string cookieSecret, bool isDemoAdmin = false)
        {
            await HttpContext.SignInAsync(
                ServerAuthenticationSchemes.Cookies,
                CreateClaimsPrincipal(userKey, displayName, cookieSecret, isDemoAdmin),
                new AuthenticationProperties()
                {
                    IsPersistent = rememberMe,
                    ExpiresUtc = rememberMe ? DateTimeOffset.Now.AddDays(30) : DateTimeOffset.Now.AddSeconds(_appSettingsSnapshot.Get<int?>("web.authentication.cookieDuration") ?? TimeSpan.FromHours(24).TotalSeconds)
                });
        }

        /// <summary>
        /// Needs both values to be non-empty and equal under ordinal string comparison.
        /// </summary>
        private bool ValidatePasswordAndPasswordConfirm(string password, string confirmPassword)
        {
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }
            if (string.IsNullOrEmpty(confirmPassword))
            {
                return false;
            }
            if (password != confirmPassword)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order: the confirmation match, then the password policy for the given
        /// username, then the type being 0 or 1. The first failure returns false.
        /// </summary>
        private bool ValidateSetPasswordModel(SetPasswordModel setPasswordModel, string username)
        {
            if (!ValidatePasswordAndPasswordConfirm(setPasswordModel.Password, setPasswordModel.ConfirmPassword))
            {
                return false;
            }

            var result = _passwordValidator.Validate(setPasswordModel.Password, username);
            if (!result.Success)
            {
                return false;
            }

            if (!ValidateSetPasswordType(setPasswordModel.SetPasswordType))
            {
                return false;
            }

            return true;
        }

        private ServerUser GetUser(string secret, int setPasswordType)
        {
            // The incoming secret goes through ToSha256 and is compared with the stored
            // PasswordResetSecret, while lock secrets are compared after the stored value is
            // unprotected.
            var encryptedSecret = secret.ToSha256();
            var user = setPasswordType == 0 ?
                _userCache.Users.SingleOrDefault(a => a.LockSecret != null && LockSecretProtector.Unprotect(a.LockSecret) == secret) :
                _userCache.Users.SingleOrDefault(a => a.PasswordResetSecret == encryptedSecret);

            return user;
        }

        /// <summary>
        /// Passes the lock secret along with the new password and two fresh tokens, with the
        /// reset-secret slot left null.
        /// </summary>
        private async Task UnlockUserAsync(string password, ServerUser user, string lockSecret, CancellationToken cancellationToken)
        {
            await _userService.UnlockUserAsync(_userService.CreateUserSource(
                user.Username, 
                user.DisplayName, 
                password, 
                _tokenGenerator.Generate(), 
                _tokenGenerator.Generate(), 
                lockSecret, 
                null), cancellationToken);
        }

        /// <summary>
        /// Mirrors UnlockUserAsync, with the secret in the last slot and the lock-secret slot null.
        /// </summary>
        private async Task ResetUserPasswordAsync(string password, ServerUser user, string passwordResetSecret, CancellationToken cancellationToken)
        {
            await _userService.ResetPasswordAsync(new ManicTimeUser(
                user.Username,
                user.DisplayName,
                password,
                _tokenGenerator.Generate(),
                _tokenGenerator.Generate(),
                null,
                passwordResetSecret), cancellationToken);
        }

        private bool ValidateSetPasswordType(int setPasswordType)
        {
            return setPasswordType == 0 || setPasswordType == 1;
        }

        /// <summary>
        /// NameIdentifier holds the user key, Name the display name and Hash the cookie secret;
        /// when isDemoAdmin is set, an extra isDemoAdmin claim with value "1" is added.
        /// </summary>
        private ClaimsPrincipal CreateClaimsPrincipal(string userKey, string displayName, string cookieSecret, bool isDemoAdmin)
        {
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, userKey),
                new(ClaimTypes.Name, displayName),
                new(ClaimTypes.Hash, cookieSecret)
            };

            if (isDemoAdmin)
            {
                claims.Add(new Claim("isDemoAdmin", "1"));
            }

            var claimsIdentity = new ClaimsIdentity(claims, "Cookie");
            var principal = new ClaimsPrincipal(claimsIdentity);

            return principal;
        }

        /// <summary>
        /// True when the authentication type is anything but ManicTime, or when demo mode is on.
        /// </summary>
        private bool IsForbidden() => _appSettingsSnapshot.AuthenticationType() != "ManicTime" || _appSettingsSnapshot.DemoEnabled();
    }
}
