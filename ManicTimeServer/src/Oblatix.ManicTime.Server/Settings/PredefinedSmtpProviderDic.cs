/*
 * Supplies the fixed SMTP providers (Gmail, Hotmail, Yahoo) plus a Custom entry. The lookup is
 * rebuilt on every GetAll or Get call from the current settings snapshot. Because of this, the
 * Custom entry always reflects the latest stored email settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public class PredefinedSmtpProviderDic
{
	private readonly GlobalAppSettings _globalAppSettings;

	public PredefinedSmtpProviderDic(GlobalAppSettings globalAppSettings)
	{
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// These ids double as dictionary keys, and Custom (0) is also what the legacy migration treats
	/// as "no predefined provider".
	/// </summary>
	public static int Gmail = 1;
	public static int Hotmail = 2;
	public static int Yahoo = 3;
	public static int Custom = 0;

	/// <summary>
	/// Overwritten on each public call; it is not cached between calls.
	/// </summary>
	private Dictionary<int, PredefinedSmtpProvider> _dictionary;

	private void CreateDictionary()
	{
		var databaseOrDefaultSettings = _globalAppSettings.GetSnapshot();

		// Custom takes the stored port, host, SSL and auth values only when the stored provider id
		// is Custom. Otherwise it is a blank entry with a null port and both flags false.
		_dictionary = new Dictionary<int, PredefinedSmtpProvider>()
		{
			{ Gmail, new PredefinedSmtpProvider(Gmail, "Gmail", 587, "smtp.gmail.com", true, true) },
			{
				Hotmail,
				new PredefinedSmtpProvider(Hotmail, "Hotmail", 587, "smtp.live.com", true, true)
			},
			{
				Yahoo,
				new PredefinedSmtpProvider(Yahoo, "Yahoo", 587, "smtp.mail.yahoo.com", true, true)
			},
			{
				Custom,
				databaseOrDefaultSettings.GetEmailSmtpProviderId() == Custom
					? new PredefinedSmtpProvider(Custom, "Custom", databaseOrDefaultSettings.GetEmailPort(),
						databaseOrDefaultSettings.GetEmailHostName(),
						databaseOrDefaultSettings.GetEmailSslEnabled(),
						databaseOrDefaultSettings.GetEmailAuthEnabled())
					: new PredefinedSmtpProvider(Custom, "Custom", null, "", false, false)
			}
		};
	}

	public List<PredefinedSmtpProvider> GetAll()
	{
		CreateDictionary();
		return _dictionary.Values.ToList();
	}

	public PredefinedSmtpProvider Get(int id)
	{
		CreateDictionary();
		if (_dictionary.ContainsKey(id))
		{
			return _dictionary[id];
		}

		// Any id other than 0 through 3 ends here.
		throw new ArgumentException($"Predefined SMTP provider with id {id} does not exists.");
	}
}
