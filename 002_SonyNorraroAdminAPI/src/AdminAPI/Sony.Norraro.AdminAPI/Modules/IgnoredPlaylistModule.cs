/*
 * Serves the ignore-list of playlists over HTTP. All three routes share the path
 * /playlists/ignorelist and differ only by verb. Reads go straight to IgnoredPlaylistsManager. Add
 * and delete first bind a MusicServicePlaylistReference from the request and check it with
 * MusicServicePlaylistReferenceValidator, so the manager is only reached with a reference that
 * passed validation. The route names given here are the keys used by
 * IgnoredPlaylistMetadataModule.
 */
using System;
using System.Collections.Generic;
using MoreLinq;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using Newtonsoft.Json;
using Sony.Norraro.AdminAPI.BusinessLogic;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.BestOfTheWeek;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.MusicServices;
using Sony.Norraro.Playlists;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class IgnoredPlaylistModule : BaseModule
    {
        public IgnoredPlaylistModule(IApplicationInstanceManager applicationInstanceManager,
            IgnoredPlaylistsManager ignoredPlaylistsManager, MusicServicePlaylistReferenceValidator musicServicePlaylistReferenceValidator)
            : base(applicationInstanceManager, null)
        {

            // The trailing true marks the route as async, so the handler receives a cancellation
            // token.
            Get["GetIgnoredPlaylists", "/playlists/ignorelist", true] = async (parameter, token) =>
            {
                List<MusicServicePlaylistReference> ignoredPlaylists = await ignoredPlaylistsManager.GetIgnoredPlaylistsAsync(null);
                
                return Response.AsJson(ignoredPlaylists);
            };
            Put["AddIgnoredPlaylist", "/playlists/ignorelist", true] = async (parameter, token) =>
            {

                var playlist = this.Bind<MusicServicePlaylistReference>();
                var valid = await musicServicePlaylistReferenceValidator.IsValidMusicServicePlaylistReferenceAsync(playlist);
                // Throwing here ends the request with 400 before any change to the ignore-list.
                if (!valid) throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing or invalid Playlist Id or Music Service Id");

                await ignoredPlaylistsManager.AddIgnoredPlaylistAsync(playlist);

                // Echoes the bound request model back rather than anything read from storage.
                return Response.AsJson(playlist);
            };
            Delete["DeleteIgnoredPlaylist", "/playlists/ignorelist", true] = async (parameter, token) =>
            {
                var playlist = this.Bind<MusicServicePlaylistReference>();
                var valid = await musicServicePlaylistReferenceValidator.IsValidMusicServicePlaylistReferenceAsync(playlist);
                // Uses the same validation as the PUT route, so an invalid reference is rejected
                // before deletion is attempted.
                if (!valid) throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing or invalid Playlist Id or Music Service Id");

                await ignoredPlaylistsManager.DeleteIgnoredPlaylistAsync(playlist);

                // Returns 204 with no body, as the metadata module documents.
                return HttpStatusCode.NoContent;
            };

        }
    }
}
