namespace Oblatix.ManicTime.Server.Controllers.Security;

/// <summary>Registered by <see cref="ManicTimeServerControllersAutofacModule"/>; nothing in the program calls a member of it.</summary>
public class CredentialsValidator
{
}
