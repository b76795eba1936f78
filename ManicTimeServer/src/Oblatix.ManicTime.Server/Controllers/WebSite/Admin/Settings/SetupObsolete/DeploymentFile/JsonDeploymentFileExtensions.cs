namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public static class JsonDeploymentFileExtensions
{
	/// <summary>
	/// Makes a stored or new legacy deployment file fit to use: every section a new file has is there (a stored file may lack
	/// some). With <paramref name="hidePasswords"/> the database and server passwords are left out (for the setup page, which
	/// never shows them back: it only asks whether to replace them).
	/// </summary>
	public static void Validate(this JsonDeploymentFile file, bool hidePasswords = false)
	{
		file.Licensing ??= new LicensingSettings();
		file.Database ??= new DatabaseSettings();
		file.AutomaticVersionCheck ??= new AutomaticVersionCheckSettings();
		file.General ??= new GeneralSettings();
		file.Screenshots ??= new ScreenshotsSettings();
		file.PrivacyAndNotifications ??= new PrivacyAndNotificationsSettings();
		file.Tracking ??= new TrackingSettings();

		if (hidePasswords)
		{
			// Database is non-null here because of the assignments above.
			file.Database.Password = null!;

			// Validate never creates Server, so it may still be null here.
			if (file.Server != null)
			{
				file.Server.Password = null;
			}
		}
	}
}
