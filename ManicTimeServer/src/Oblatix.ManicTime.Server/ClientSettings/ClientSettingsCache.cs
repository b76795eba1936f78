/*
 * Builds and holds merged client settings for each user. Each time the global app settings change,
 * enabled profiles are merged onto the global settings and hashed into an ETag. The results are
 * stored either by user id or as the default. Get returns a user's entry and falls back to the
 * default when the user has no profile. A rebuild assigns a new tuple rather than editing the
 * dictionary in place.
 */
namespace Oblatix.ManicTime.Server.ClientSettings
{
    using System.Collections.Generic;
    using System.Linq;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AppSettings;


    public class ClientSettingsCache
    {
        /// <summary>
        /// UserClientSettings stays null when no enabled profile lists user ids.
        /// LastClientSettingsSerialized holds the settings JSON from the last rebuild.
        /// </summary>
        private (Dictionary<int, ClientSettingsCacheContent>? UserClientSettings,ClientSettingsCacheContent DefaultContent,string LastClientSettingsSerialized) _cache;


        public ClientSettingsCache(GlobalAppSettings globalAppSettings)
        {
            globalAppSettings.SafeSubscribe(AppSettingsChanged);
            // Called once directly so the cache is filled at construction.
            AppSettingsChanged(globalAppSettings.GetSnapshot());
        }
        
        
        public ClientSettingsCacheContent Get(int userId) => _cache.UserClientSettings?.GetValueOrDefault(userId) ?? _cache.DefaultContent;


        private void AppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
        {
            var clientSettings = appSettings.GetClientSettings();
            var lastClientSettingsSerialized = clientSettings.ToJson();
            // If the settings JSON is unchanged, the current cache is kept and nothing is rebuilt.
            if (lastClientSettingsSerialized == _cache.LastClientSettingsSerialized) return;
            
            Dictionary<int, ClientSettingsCacheContent>? userClientSettings = null;
            ClientSettingsCacheContent? defaultContent = null;

            var blurScreenshots = appSettings.Get<bool?>("screenshots.blur");
            
            foreach (var profile in clientSettings.Profiles.Where(by => by.Enabled))
            {
                ClientSettingsCacheContent content;
                // When screenshots.blur is true, server.blurScreenshots is added to the profile
                // before merging; null or false leaves the profile content as it is.
                if (blurScreenshots == true)
                {
                    content = CreateContent(clientSettings.Global,new DynamicSettings(profile.Content).Update("server.blurScreenshots", blurScreenshots).Serialize());
                }
                else
                {
                    content = CreateContent(clientSettings.Global,profile.Content);
                }
                
                // A profile without user ids becomes the default, so if several such profiles
                // exist, the last enabled one wins. Likewise, a user listed in two profiles ends
                // up with the later profile's content.
                if (profile.UserIds == null)
                {
                    defaultContent = content;
                    continue;
                }

                foreach (var userId in profile.UserIds)
                {
                    userClientSettings ??= new Dictionary<int, ClientSettingsCacheContent>();
                    userClientSettings[userId] = content;
                }
            }
            
            // With no default profile, the default is the global settings alone, or the global
            // settings merged with the blur flag when blur is on.
            _cache = (userClientSettings, defaultContent ?? CreateContent(clientSettings.Global, blurScreenshots == true? new DynamicSettings().Update("server.blurScreenshots", blurScreenshots).Serialize() : null), lastClientSettingsSerialized);
        }
        
        private ClientSettingsCacheContent CreateContent(string global,string? profile)
        {
            // A null or empty profile means the global JSON is used as is; otherwise the profile
            // is merged into the global settings.
            return CreateCacheContent(string.IsNullOrEmpty(profile) ? global : new DynamicSettings(global).Merge(profile).Serialize());
        }
        
        
        private ClientSettingsCacheContent CreateCacheContent(string value)
        {
            // The base64 hash is wrapped in double quotes, the quoted form HTTP uses for ETag
            // values.
            return new ClientSettingsCacheContent(value, $"\"{HashHelper.GetHashAsBase64String(value)}\"");
        }
    }
}
