/*
 * Exposes get and set routes under /{countryCode} for four per-application release playlist
 * settings: two Spotify links (singles and albums) and two Deezer playlist ids. Each route handler
 * only picks a setting key and delegates to one of four private helpers, so the validation and
 * storage rules live in one place per platform. Spotify values are strings checked through
 * SpotifyLink. Deezer values are integers stored without further checks. All reads and writes are
 * scoped by CurrentApplication.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Settings;

namespace Sony.Norraro.AdminAPI.Modules.PublicData
{
    public class ReleaseModule : BaseModule
    {
        public ReleaseModule(SettingsManager settingsManager, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager)
        {
            #region Spotify
            //SINGLES
            Get["GetSpotifyReleasesSinglePlaylist", "/{countryCode}/releasePlaylist/singles"] = parameters =>
            {
                // Keys are plain strings handed to SettingsManager, so the GET and POST routes for
                // one playlist must pass exactly the same key to see each other's value; note the
                // singles key has no "Single" in it, unlike the album key.
                return GetSpotifyPlaylistSetting(settingsManager, "ReleasePlaylistUrl" );
            };

            Post["SetSpotifyReleasesSinglePlaylist", "/{countryCode}/releasePlaylist/singles"] = parameters =>
            {
                return SetSpotifyPlaylistSetting(settingsManager, "ReleasePlaylistUrl" );
            };

            //ALBUMS
            Get["GetSpotifyReleasesAlbumPlaylist", "/{countryCode}/releasePlaylist/albums"] = parameters =>
            {
                return GetSpotifyPlaylistSetting(settingsManager, "ReleaseAlbumPlaylistUrl");
            };

            Post["SetSpotifyReleasesAlbumPlaylist", "/{countryCode}/releasePlaylist/albums"] = parameters =>
            {
                return SetSpotifyPlaylistSetting(settingsManager, "ReleaseAlbumPlaylistUrl");
            };
            #endregion

            #region Deezer
            //SINGLES
            Get["GetDeezerReleasesSinglePlaylist", "/{countryCode}/deezer/releasePlaylist/singles"] = parameters =>
            {
                // Deezer routes sit under an extra /deezer segment and use integer settings, so
                // their bodies bind to DeezerPlaylistIdViewModel rather than a link.
                return GetDeezerPlaylistSetting(settingsManager, "DeezerReleaseSinglePlaylistId");
            };

            Post["SetDeezerReleasesSinglePlaylist", "/{countryCode}/deezer/releasePlaylist/singles"] = parameters =>
            {
                return SetDeezerPlaylistSetting(settingsManager, "DeezerReleaseSinglePlaylistId");
            };

            //ALBUMS
            Get["GetDeezerReleasesAlbumPlaylist", "/{countryCode}/deezer/releasePlaylist/albums"] = parameters =>
            {
                return GetDeezerPlaylistSetting(settingsManager, "DeezerReleaseAlbumPlaylistId");
            };

            Post["SetDeezerReleasesAlbumPlaylist", "/{countryCode}/deezer/releasePlaylist/albums"] = parameters =>
            {
                return SetDeezerPlaylistSetting(settingsManager, "DeezerReleaseAlbumPlaylistId");
            };
            #endregion
        }

        /// <summary>
        /// Helper function to set settings for spotify playlist links
        /// </summary>
        /// <param name="settingsManager">the settings manager</param>
        /// <param name="setting">the SpotifyUrl setting name</param>
        private Response SetSpotifyPlaylistSetting(SettingsManager settingsManager, string setting)
        {
            var model = this.Bind<SpotifyUriViewModel>();

            if (model == null)
            {
                return HttpStatusCode.BadRequest;
            }
            else if (string.IsNullOrWhiteSpace(model.SpotifyLink))
            {
                // Clearing example: posting {"SpotifyLink":"   "} stores "" under the given key
                // and answers {"SpotifyLink":""}.
                settingsManager.SetStringSetting(setting, string.Empty, CurrentApplication);
                model.SpotifyLink = string.Empty;
                return Response.AsJson(model);
            }
            else
            {
                var playlistLink = new SpotifyLink(model.SpotifyLink);

                // A link that SpotifyLink does not recognise as a playlist returns 400, and the
                // previous value stays in place.
                if (!playlistLink.IsPlaylist())
                {
                    return HttpStatusCode.BadRequest;
                }

                // Stores playlistLink.Uri, the form produced by SpotifyLink, while the reply still
                // carries the link as the client sent it.
                settingsManager.SetStringSetting(setting, playlistLink.Uri, CurrentApplication);
                return Response.AsJson(model);
            }
        }

        /// <summary>
        /// Helper function to get settings for spotify playlist links
        /// </summary>
        /// <param name="settingsManager">the settings manager</param>
        /// <param name="setting">the SpotifyUrl setting name</param>
        private Response GetSpotifyPlaylistSetting(SettingsManager settingsManager, string setting)
        {
            // Returns the stored string as is, including an empty string after a clear, wrapped in
            // the same view model the setter accepts so a client can round-trip it.
            var settingValue = settingsManager.GetStringSetting(setting, CurrentApplication);
            var model = new SpotifyUriViewModel();
            model.SpotifyLink = settingValue;

            return Response.AsJson(model);
        }

        /// <summary>
        /// Helper function to set settings for deezer playlist ids
        /// </summary>
        /// <param name="settingsManager">the settings manager</param>
        /// <param name="setting">the DeezerPlaylistId setting name</param>
        private Response SetDeezerPlaylistSetting(SettingsManager settingsManager, string setting)
        {
            var model = this.Bind<DeezerPlaylistIdViewModel>();

            if (model == null)
            {
                return HttpStatusCode.BadRequest;
            }
            else
            {
                // The id is written with no range or existence check, so whatever integer the
                // bound model holds replaces the stored value.
                settingsManager.SetIntSetting(setting, model.DeezerPlaylistId, CurrentApplication);
                return Response.AsJson(model);
            }
        }

        /// <summary>
        /// Helper function to get settings for deezer playlist ids
        /// </summary>
        /// <param name="settingsManager">the settings manager</param>
        /// <param name="setting">the DeezerPlaylistId setting name</param>
        private Response GetDeezerPlaylistSetting(SettingsManager settingsManager, string setting)
        {
            // Reads the integer setting and echoes it in the same shape the setter binds.
            var settingValue = settingsManager.GetIntSetting(setting, CurrentApplication);
            var model = new DeezerPlaylistIdViewModel();
            model.DeezerPlaylistId = settingValue;

            return Response.AsJson(model);
        }
    }
}
