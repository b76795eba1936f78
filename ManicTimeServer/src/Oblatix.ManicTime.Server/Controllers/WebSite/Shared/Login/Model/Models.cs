/*
 * Request and response bodies for the account endpoints, bound from JSON by [FromBody] or returned
 * inside ObjectResult. Requests that set a new password carry it in plain text with a confirmation
 * field, while responses carry only success flags, names and policy messages.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class ChangePasswordModel
    {
        public string OldPassword { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
    }

    public class ChangePasswordResponseModel
    {
        /// <summary>
        /// False when the supplied old password did not verify against the stored hash.
        /// </summary>
        public bool OldPasswordSuccess { get; set; }
        public bool PasswordSuccess { get; set; }
        public string PasswordValidationMessage { get; set; }
    }

    public class LoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
    }

    public class ResetPasswordHomeModel
    {
        public int MailingEnabled { get; set; }
    }

    public class ResetPasswordModel
    {
        public string Email { get; set; }
    }

    public class SetPasswordModel
    {
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
        /// <summary>
        /// 0 selects the lock-secret unlock path and 1 the reset-secret path; any other value is
        /// rejected with 400.
        /// </summary>
        public int SetPasswordType { get; set; }
    }

    public class SetPasswordUser
    {
        public string Name { get; set; }
        public string Username { get; set; }
    }

    public class ValidatePasswordModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ValidatePasswordResponseModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
