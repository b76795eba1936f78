/*
 * Checks a password against the policy: a minimum length and a minimum number of character groups,
 * both read from the global app settings, a fixed maximum length, and a set of case-insensitive
 * forbidden substrings. The checks run in that order, and the first one that fails returns its own
 * message and result type. If every check passes, the result is Ok.
 */
using Oblatix.ManicTime.Shared.AppSettings;
namespace Oblatix.ManicTime.Server.PasswordPolicy;
public class PasswordValidator
{
    private readonly GlobalAppSettings _globalAppSettings;
    public PasswordValidator(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
        // The maximum length is fixed here and not read from the settings.
        _maxPasswordLength = 128;
    }


    private readonly int _maxPasswordLength;

    public PasswordValidatorResult Validate(string password, params string[] forbiddenPatterns)
    {
        // At least one non-empty pattern is required; null or empty entries alongside it are
        // allowed and are skipped by the pattern check below.
        if (forbiddenPatterns == null || forbiddenPatterns.Length == 0 || forbiddenPatterns.All(string.IsNullOrEmpty))
        {
            throw new ArgumentException("At least one non empty forbidden pattern is required.");
        }

        // A snapshot is taken on each call, so changed settings apply from the next validation
        // onward.
        var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
        var minLength = globalAppSettingsSnapshot.GetPasswordPolicyMinLength();
        var minCharacterGroups = globalAppSettingsSnapshot.GetPasswordPolicyMinCharacterGroups();

        // A null password is reported as too short.
        if (password == null || password.Length < minLength)
        {
            return new PasswordValidatorResult(false, GetDefaultPasswordLengthMessage(minLength), PasswordValidatorResultType.TooShort);
        }

        if (password.Length > _maxPasswordLength)
        {
            return new PasswordValidatorResult(false, GetDefaultPasswordTooLongMessage(), PasswordValidatorResultType.TooLong);
        }

        // There are four groups: lowercase, uppercase, anything that is not a letter or digit
        // (spaces included), and digits. For example, "abc1!" scores 3: lowercase, special and
        // digit.
        var characterGroups = 0;

        if (password.Any(char.IsLower))
        {
            characterGroups++;
        }

        if (password.Any(char.IsUpper))
        {
            characterGroups++;
        }

        if (password.Any(a => !char.IsLetterOrDigit(a)))
        {
            characterGroups++;
        }

        if (password.Any(char.IsDigit))
        {
            characterGroups++;
        }

        if (characterGroups < minCharacterGroups)
        {
            return new PasswordValidatorResult(false, GetDefaultMissingCharacterGroupsMessage(minCharacterGroups), PasswordValidatorResultType.MissingCharacterGroups);
        }

        // This is a case-insensitive substring match: the pattern "john" rejects "MyJohn123!".
        if (forbiddenPatterns.Where(a => !string.IsNullOrEmpty(a)).Any(a => password.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return new PasswordValidatorResult(false, GetDefaultForbiddenPatternMessage(), PasswordValidatorResultType.ContainsForbiddenPattern);
        }

        return new PasswordValidatorResult(true, GetDefaultOkMessage(), PasswordValidatorResultType.Ok);
    }

    private string GetDefaultPasswordTooLongMessage()
    {
        return $"Password must not be longer than {_maxPasswordLength} characters.";
    }

    private string GetDefaultOkMessage()
    {
        return "OK.";
    }

    private string GetDefaultPasswordLengthMessage(int minLength)
    {
        return $"Password must be at least {minLength} characters long.";
    }

    private string GetDefaultMissingCharacterGroupsMessage(int minCharacterGroups)
    {
        // A minimum of 4 reads "all"; for example, 3 reads "at least 3".
        return
            $"Password must contain {(minCharacterGroups == 4 ? "all " : $"at least {minCharacterGroups} ")}of the following character groups: lowercase, uppercase, number, special character.";
    }

    private string GetDefaultForbiddenPatternMessage()
    {
        return $"Password must not contain username.";
    }
}
