/*
 * Mutable screenshot settings: enabled, storage directory, retention days and blur.
 */
namespace Oblatix.ManicTime.Server.Settings
{
	public class ServerScreenshotsSettings
	{
		public bool Enabled { get; set; }
		public string Dir { get; set; }
		public int? KeepDays { get; set; }
		public bool Blur { get; set; }

		public ServerScreenshotsSettings()
		{
			Enabled = true;
			KeepDays = 3;
			Blur = false;
		}

		/// <summary>
		/// Copies each field from original, which must not be null.
		/// </summary>
		public ServerScreenshotsSettings(ServerScreenshotsSettings original)
		{
			Enabled = original.Enabled;
			Dir = original.Dir;
			KeepDays = original.KeepDays;
			Blur = original.Blur;
		}
	}
}
