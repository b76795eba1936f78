/*
 * Reads one setting by its dotted key, such as "paths.dataDir", as T.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
	T Get<T>(string key);
}
