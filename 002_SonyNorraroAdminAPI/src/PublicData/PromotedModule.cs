/*
 * Lets an admin read and replace the per-application "PromotedTracksPlaylist" setting at
 * /{countryCode}/promotedPlaylist, with the value wrapped in a SpotifyUriViewModel in both
 * directions. GET returns whatever string is stored. POST either clears the setting or stores a
 * link, but only after SpotifyLink confirms it is a playlist.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.Settings;

namespace Sony.Norraro.AdminAPI.Modules.PublicData

{
    public class PromotedModule : BaseModule
    {
        public PromotedModule(SettingsManager settingsManager, ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager)
        {
            Get["GetPromotedPlaylist", "/{countryCode}/promotedPlaylist"] = parameters =>
            {
                var link = settingsManager.GetStringSetting("PromotedTracksPlaylist", CurrentApplication);

                var model = new SpotifyUriViewModel()
                {
                    SpotifyLink = link
                };

                return Response.AsJson(model);
            };

            Post["SetPromotedPlaylist", "/{countryCode}/promotedPlaylist"] = parameters =>
            {
                var model = this.Bind<SpotifyUriViewModel>();

                if (model == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                else if (string.IsNullOrWhiteSpace(model.SpotifyLink))
                {
                    // A missing or whitespace-only link clears the setting instead of being
                    // rejected, and the reply echoes an empty string.
                    settingsManager.SetStringSetting("PromotedTracksPlaylist", string.Empty, CurrentApplication);
                    model.SpotifyLink = string.Empty;
                    return Response.AsJson(model);
                }
                else
                {
                    var playlistLink = new SpotifyLink(model.SpotifyLink);

                    if (!playlistLink.IsPlaylist())
                    {
                        // A link that is not a playlist gets 400 and leaves the stored value
                        // unchanged.
                        return HttpStatusCode.BadRequest;
                    }

                    // The Uri produced by SpotifyLink is what gets stored, while the response
                    // still carries the link text as it was posted.
                    settingsManager.SetStringSetting("PromotedTracksPlaylist", playlistLink.Uri, CurrentApplication);
                    return Response.AsJson(model);
                }
            };
        }
    }
}
