/*
 * Exposes Nancy HTTP routes for playlist containers, which group playlists from different music
 * services, and for setting a playlist's market. Every route is registered in the constructor as
 * an async lambda that reads the query string, route or bound body, checks its inputs, and calls
 * PlaylistContainerManager. Most routes turn any exception from the manager into a 409 Conflict,
 * with the exception message as the reason phrase. For music service id 1, the container-update
 * and market routes also copy the market into the SpotifyPlaylistManager record, and the market
 * route also copies it into editorial playlists. The module keeps no fields; the injected managers
 * are captured by the route lambdas.
 */
using Sony.Norraro.Applications;
using Sony.Norraro.PlaylistContainer;
using Sony.Norraro.PlaylistContainer.Models;
using Sony.Norraro.Playlists;
using Sony.Norraro.MusicServices;
using Sony.Norraro.ErrorLogging;
using Nancy.LightningCache;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Entities;
using System;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.AdminAPI.BusinessLogic;
using Nancy;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.AdminAPI.Modules.PlaylistContainer
{
    public class PlaylistContainerModule : BaseModule
    {
        /// <summary>
        /// All handlers are defined here and close over these constructor parameters, so each
        /// request uses the instances injected when the module was built.
        /// </summary>
        public PlaylistContainerModule(
            ApplicationInstanceManager applicationInstanceManager,
            PlaylistContainerManager playlistContainerManager,
            MusicServiceManager musicServiceManager,
            SpotifyPlaylistManager spotifyPlaylistManager,
            MusicServicePlaylistReferenceValidator musicServicePlaylistReferenceValidator,
            EditorialPlaylistManager editorialPlaylistManager) : base(applicationInstanceManager)
        {
            Get["GetLinkedPlaylists", "/PlaylistContainer/LinkedPlaylists", runAsync: true] = async (parameters, cancellationToken) =>
            {
                string playlistId = Request.Query.playlistId;
                int musicServiceId = Request.Query.musicServiceId;

                List<PlaylistContainerMusicService> linkedLists = await playlistContainerManager.GetLinkedPlaylistsAsync(playlistId, musicServiceId);

                LinkedPlaylistsViewModel viewModel = new LinkedPlaylistsViewModel();

                // When nothing is linked, the route still answers 200 with a view model left at
                // its defaults rather than returning 404.
                if (linkedLists.Any())
                {
                    // The container id is read from the first entry only, on the assumption that
                    // every returned link belongs to the same container.
                    viewModel.PlaylistContainerId = linkedLists.First().PlaylistContainerId;
                    viewModel.LinkedPlaylists = linkedLists
                        .Select(l => new LinkedPlaylist
                        {
                            MusicServiceId = l.MusicServiceId,
                            PlaylistId = l.PlaylistId
                        })
                        .ToList();
                }

                return Response.AsJson(viewModel, HttpStatusCode.OK);
            };

            // Both playlists come from the query string, not the body; success is 202 Accepted and
            // any failure in the manager becomes 409.
            Post["AddLinkedPlaylists", "/PlaylistContainer/LinkedPlaylists", runAsync: true] = async (parameters, cancellationToken) =>
            {
                string sourcePlaylistId = Request.Query.sourcePlaylistId;
                int sourceMusicServiceId = Request.Query.sourceMusicServiceId;

                string linkedPlaylistId = Request.Query.linkedPlaylistId;
                int linkedMusicServiceId = Request.Query.linkedMusicServiceId;

                try
                {
                    await playlistContainerManager.AddPlaylistLinkAsync(sourcePlaylistId, sourceMusicServiceId, linkedPlaylistId, linkedMusicServiceId);
                }
                catch (Exception ex)
                {
                    return new Response
                    {
                        StatusCode = HttpStatusCode.Conflict,
                        ReasonPhrase = ex.Message
                    };
                }

                return HttpStatusCode.Accepted;
            };

            Delete["DeleteLinkedPlaylist", "/PlaylistContainer/LinkedPlaylists", runAsync: true] = async (parameters, cancellationToken) =>
            {
                // These are nullable so that a missing query value can be detected and reported
                // before the manager is called.
                int? playlistContainerId = Request.Query.playlistContainerId;
                string playlistId = Request.Query.playlistId;
                int? musicServiceId = Request.Query.musicServiceId;

                // The checks run in the order container, music service, playlist, so only the
                // first missing value is named in the 400 response.
                if (!playlistContainerId.HasValue)
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ReasonPhrase = "No playlist container id"
                    };

                if (!musicServiceId.HasValue)
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ReasonPhrase = "No music service id"
                    };

                if (string.IsNullOrWhiteSpace(playlistId))
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ReasonPhrase = "No playlist id"
                    };

                try
                {
                    await playlistContainerManager.DeleteLinkedPlaylistAsync(playlistContainerId.Value, playlistId, musicServiceId.Value);
                }
                catch (Exception ex)
                {
                    return new Response
                    {
                        StatusCode = HttpStatusCode.Conflict,
                        ReasonPhrase = ex.Message
                    };
                }

                return HttpStatusCode.Accepted;
            };

            Put["UpdatePlaylistContainer", "/PlaylistContainer/{id}", runAsync: true] = async (parameters, cancellationToken) =>
            {
                // The container id must come from the route; for example, PUT
                // /PlaylistContainer/abc returns 400 without reading the body.
                if (!int.TryParse((string)parameters.id, out int containerId))
                    return HttpStatusCode.BadRequest;

                // The body's id property is excluded from binding, and the route id is assigned
                // just below; PUT /PlaylistContainer/7 with a body id of 9 updates container 7.
                var playlistContainer = this.Bind<Norraro.PlaylistContainer.Models.PlaylistContainer>("id");
                if (playlistContainer is null)
                    return HttpStatusCode.BadRequest;
                playlistContainer.Id = containerId;

                try
                {
                    await playlistContainerManager.UpdatePlaylistContainerAsync(playlistContainer);

                    // Links are re-read by container id after the update so the market can be
                    // passed on to the linked playlist for music service id 1.
                    List<PlaylistContainerMusicService> linkedLists = await playlistContainerManager.GetLinkedPlaylistsAsync(containerId);
                    // Only the first link with music service id 1 is synced; if there is none, or
                    // the list is null, only the container update takes effect.
                    var spotifyList = linkedLists?.FirstOrDefault(l => l.MusicServiceId == 1);
                    if (spotifyList != null)
                    {
                        var list = spotifyPlaylistManager.GetPlaylist(spotifyList.PlaylistId);
                        if (list != null)
                        {
                            // Market becomes the Spotify record's CountryCode. An exception here
                            // still yields 409 even though the container update above has already
                            // been saved.
                            list.CountryCode = playlistContainer.Market;
                            spotifyPlaylistManager.UpdatePlaylist(list);
                        }
                    }
                }
                catch (Exception ex)
                {
                    return new Response
                    {
                        StatusCode = HttpStatusCode.Conflict,
                        ReasonPhrase = ex.Message
                    };
                }

                return HttpStatusCode.Accepted;
            };

            // This GET may create a container, so repeated calls for the same playlist and service
            // return the existing one.
            Get["GetOrCreatePlaylistContainer", "/PlaylistContainer", runAsync: true] = async (parameters, cancellationToken) =>
            {
                string playlistId = Request.Query.playlistId;
                int? musicServiceId = Request.Query.musicServiceId;

                // Music service is checked before playlist id, so a request missing both is
                // reported as missing the music service id.
                if (!musicServiceId.HasValue)
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ReasonPhrase = "No music service id"
                    };

                if (string.IsNullOrWhiteSpace(playlistId))
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ReasonPhrase = "No playlist id"
                    };

                Norraro.PlaylistContainer.Models.PlaylistContainer playlistContainer = await playlistContainerManager.GetOrCreatePlaylistContainer(playlistId, musicServiceId.Value);

                return Response.AsJson(playlistContainer, HttpStatusCode.OK);
            };

            // The third indexer argument is runAsync, passed here by position.
            Put["SetPlaylistMarket", "/playlistMarket", true] = async (parameter, token) =>
            {
                // A missing body leaves the bound model null, and the null-conditional check makes
                // that a 400 as well. These errors are thrown as NancyStatusException rather than
                // returned as a Response.
                var playlistWithMarket = this.Bind<PlaylistMarketViewModel>();
                if (string.IsNullOrWhiteSpace(playlistWithMarket?.MarketCode))
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing request body or market");

                MusicServicePlaylistReference playlistReference = new MusicServicePlaylistReference(playlistWithMarket.PlaylistId, playlistWithMarket.MusicServiceId);
                // Validation runs on the id as sent, before EnsureCorrectFormat, so the validator
                // may receive a "spotify:" URI rather than a plain id.
                bool valid = await musicServicePlaylistReferenceValidator.IsValidMusicServicePlaylistReferenceAsync(playlistReference);
                if (!valid)
                    throw new NancyStatusException(HttpStatusCode.BadRequest, "Missing or invalid Playlist Id or Music Service Id");

                // From this point on, every manager call uses the normalized playlist id.
                playlistWithMarket = EnsureCorrectFormat(playlistWithMarket);
                // The int service id is cast straight to the MusicService enum; the validation
                // above is what rejects unknown ids.
                await playlistContainerManager.SetPlaylistMarketAsync(playlistWithMarket.PlaylistId, (MusicService)playlistWithMarket.MusicServiceId, playlistWithMarket.MarketCode);

                if (playlistWithMarket.MusicServiceId == 1)
                {
                    SpotifyPlaylist spotifyPlaylist = spotifyPlaylistManager.GetPlaylist(playlistWithMarket.PlaylistId);
                    if (spotifyPlaylist != null)
                    {
                        spotifyPlaylist.CountryCode = playlistWithMarket.MarketCode;
                        spotifyPlaylistManager.UpdatePlaylist(spotifyPlaylist);
                    }

                    // Editorial playlists are looked up by the normalized id, and each match gets
                    // the new CountryCode. Each is saved one at a time, so if one update fails,
                    // the ones before it stay saved.
                    var editorialPlaylists = await editorialPlaylistManager.GetEditorialPlaylistsByIdAsync(new List<string> { playlistWithMarket.PlaylistId });
                    if (editorialPlaylists != null)
                    {
                        foreach (Contracts.Entities.EditorialPlaylist editorialPlaylist in editorialPlaylists)
                        {
                            editorialPlaylist.CountryCode = playlistWithMarket.MarketCode;
                            await editorialPlaylistManager.UpdateSpotifyFieldsAsync(editorialPlaylist, true);
                        }
                    }
                }

                // The response echoes the model after normalization, so the caller sees the plain
                // playlist id that was stored.
                return Response.AsJson(playlistWithMarket);
            };
        }

        /// <summary>
        /// Mutates and returns the same instance, so the caller's reassignment and the original
        /// object both hold the new id.
        /// </summary>
        private PlaylistMarketViewModel EnsureCorrectFormat(PlaylistMarketViewModel playlistWithMarket)
        {
            //ensure the playlist is stored as a plain id not a url
            if (playlistWithMarket.MusicServiceId == 1)
            {
                // Only ids starting with "spotify:" are rewritten; ids for other music services,
                // and ids without that prefix, pass through unchanged.
                if (playlistWithMarket.PlaylistId.StartsWith("spotify:"))
                {
                    playlistWithMarket.PlaylistId = new SpotifyLink(playlistWithMarket.PlaylistId).ExtractPlaylistID();
                }
            }
            return playlistWithMarket;
        }
    }
}
