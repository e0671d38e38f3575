/*
 * Exposes an admin HTTP API through Nancy routes that are all registered in the constructor. The
 * routes list, read, create, update, delete and run playlist synchronizations, page through a
 * sync's log, and maintain whitelisted and blacklisted channel lists. Routes that act on one
 * existing sync compare its ApplicationId with CurrentApplication, which comes from BaseModule,
 * before doing anything. Creation and update go through ValidateSyncAdd or ValidateSyncUpdate,
 * which both end in ValidateServiceAccount; their SyncValidation result supplies the error status
 * and reason phrase. Execution is queued as a background work item, so the request returns before
 * the sync runs.
 */
using System;
using System.Web;
using System.Web.Hosting;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.BusinessLogic;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using PlaylistSync = Sony.Norraro.PlaylistSynchronization.Data.PlaylistSynchronization;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Module for /PlaylistSync requests
    /// </summary>
    public class PlaylistSyncModule : BaseModule
    {
        /// <summary>
        /// Used by the validation helpers. The route lambdas use the constructor parameter instead,
        /// which is the same instance.
        /// </summary>
        private readonly PlaylistSynchronizationManager _playlistSynchronizationManager;
        /// <summary>
        /// Read by ValidateServiceAccount; the execute route calls the constructor parameter
        /// directly.
        /// </summary>
        private readonly ServiceAccountManager _serviceAccountManager;

        /// <summary>
        /// Each route lambda captures the constructor arguments, so the handlers call the same
        /// manager instances. The whitelistingManager argument is stored in no field and is reached
        /// only through the channel route lambdas.
        /// </summary>
        public PlaylistSyncModule(
            PlaylistSynchronizationManager playlistSynchronizationManager,
            ServiceAccountManager serviceAccountManager,
            IApplicationInstanceManager applicationInstanceManager,
            FlaggedChannelsManager whitelistingManager,
            PlaylistSynchronizationLogic playlistSynchronizationLogic)
            : base(applicationInstanceManager)
        {
            _playlistSynchronizationManager = playlistSynchronizationManager;
            _serviceAccountManager = serviceAccountManager;

            // Has no CurrentApplication check, so it returns syncs for every application.
            Get["GetAllPlaylistSyncs", "/PlaylistSync/playlists"] = parameters =>
                {
                    var playlistSyncs = playlistSynchronizationManager
                        .GetPlaylistSynchronizations();
                    return Response.AsJson(playlistSyncs);
                };

            // The countryCode segment is not read here; the result is filtered only by
            // CurrentApplication.
            Get["GetPlaylistSyncsMarket", "/PlaylistSync/{countryCode}/playlists/"]
                = parameters =>
                    {
                        if (CurrentApplication == null)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = "No application with id " + (string)parameters.playlistSyncId + " found."
                            };
                        }

                        // The application overload limits the list to syncs owned by the current
                        // application, unlike the parameterless call in the route above.
                        var playlistSyncs = playlistSynchronizationManager.GetPlaylistSynchronizations(CurrentApplication);
                        return Response.AsJson(playlistSyncs);
                    };

            Get["GetSinglePlaylistSync", "/PlaylistSync/{countryCode}/playlists/{playlistSyncId}"]
                = parameters =>
                    {

                        if (CurrentApplication == null)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = "No application with id " + (string)parameters.playlistSyncId + " found."
                            };
                        }

                        // The dynamic route value is converted to int by assignment, and that int
                        // is used for the lookup below.
                        int playlistSyncId = parameters.playlistSyncId;
                        PlaylistSync playlistSync = playlistSynchronizationManager.GetPlaylistSynchronization(playlistSyncId);

                        if (playlistSync == null)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = string.Format("No sync with id {0} found.", (string)parameters.playlistSyncId)
                            };
                        }
                        // A sync that exists but belongs to another application gets 400, the same
                        // status as a missing sync, so this route never returns 404.
                        if (playlistSync.ApplicationId != CurrentApplication.ID)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = string.Format(
                                    "No sync with id {0} not available for application id {1}", (string)parameters.playlistSyncId,
                                    CurrentApplication.ID)
                            };
                        }

                        return Response.AsJson(playlistSync);
                    };

            Post["AddPlaylistSync", "/PlaylistSync/{countryCode}/playlists", runAsAsync: true]
                = async (parameters, cx) =>
                    {
                        // Binds the request body before validation. Server-owned fields set after
                        // validation overwrite anything the client sent for them.
                        PlaylistSync playlistSync = this.Bind<PlaylistSync>();

                        SyncValidation validation = this.ValidateSyncAdd(CurrentApplication, playlistSync, parameters);
                        if (!validation.IsValid)
                        {
                            return new Response()
                            {
                                StatusCode = validation.StatusCode,
                                ReasonPhrase = validation.ErrorMessage
                            };
                        }

                        // Poplate remaining properties
                        playlistSync.CreatedAt = DateTime.UtcNow;
                        // These assignments come after validation, so a client cannot choose the
                        // owning application, the creation time or the source service values
                        // through the body.
                        playlistSync.LastUpdated = null;
                        playlistSync.ApplicationId = CurrentApplication.ID;
                        playlistSync.FromServiceType = ServiceType.Unknown;
                        playlistSync.FromMusicServiceId = 1;

                        // Awaited before the insert, so whatever GetSourceData fills in on the
                        // object is stored by the AddPlaylistSync call that follows.
                        await playlistSynchronizationLogic.GetSourceData(playlistSync);

                        // The entity returned by the manager is sent back, not the bound request
                        // object.
                        var addedPlaylistSync = playlistSynchronizationManager.AddPlaylistSynchronization(playlistSync);

                        return Response.AsJson(addedPlaylistSync);
                    };

            Put["UpdatePlaylistSync", "/PlaylistSync/{countryCode}/playlists/{playlistSyncId}"]
                = parameters =>
                    {
                        // The id from the URL overwrites any Id in the body, so validation and the
                        // update both act on the sync named in the route.
                        int playlistSyncId = parameters.playlistSyncId;

                        var playlistSync = this.Bind<PlaylistSync>();
                        playlistSync.Id = playlistSyncId;

                        // Validate
                        SyncValidation validation = this.ValidateSyncUpdate(CurrentApplication, playlistSync);

                        if (!validation.IsValid)
                        {
                            return new Response()
                            {
                                StatusCode = validation.StatusCode,
                                ReasonPhrase = validation.ErrorMessage
                            };
                        }

                        // ValidateSyncUpdate has already confirmed that CurrentApplication is
                        // non-null and owns the stored sync. Forcing ApplicationId here stops the
                        // body from moving the sync to another application.
                        playlistSync.ApplicationId = CurrentApplication.ID;
                        playlistSynchronizationManager.UpdatePlaylistSynchronization(playlistSync);
                        // The sync is read again after the update, so the response shows the
                        // stored state rather than the request body.
                        var updatedPlaylist = playlistSynchronizationManager.GetPlaylistSynchronization(playlistSync.Id);

                        return Response.AsJson(updatedPlaylist);
                    };

            Delete["DeletePlaylistSync", "/PlaylistSync/{countryCode}/playlists/{playlistSyncId}"]
                = parameters =>
                    {
                        int playlistSyncId = parameters.playlistSyncId;

                        var existingPlaylistSync =
                            playlistSynchronizationManager.GetPlaylistSynchronization(playlistSyncId);

                        // Existence is checked before access. A missing id therefore gives 404
                        // even when CurrentApplication is null, while a sync owned by another
                        // application gives 400.
                        if (existingPlaylistSync == null)
                        {
                            return HttpStatusCode.NotFound;
                        }
                        if (CurrentApplication == null || CurrentApplication.ID != existingPlaylistSync.ApplicationId)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = string.Format("Application does not have access to playlist sync with id {0}", existingPlaylistSync.Id)
                            };
                        }

                        playlistSynchronizationManager.DeletePlaylistSynchronization(existingPlaylistSync);

                        // Returns 202 even though the delete call above has already finished on
                        // this thread.
                        return HttpStatusCode.Accepted;
                    };

            Post["ExecutePlaylistSync", "/PlaylistSync/{countryCode}/playlists/{playlistSyncId}/execute"]
                = parameters =>
                    {
                        int playlistSyncId = parameters.playlistSyncId;
                        PlaylistSync existingPlaylistSync =
                            playlistSynchronizationManager.GetPlaylistSynchronization(playlistSyncId);

                        if (existingPlaylistSync == null)
                        {
                            return HttpStatusCode.NotFound;
                        }
                        if (CurrentApplication == null || CurrentApplication.ID != existingPlaylistSync.ApplicationId)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = string.Format("Application does not have access to playlist sync with id {0}", existingPlaylistSync.Id)
                            };
                        }

                        // The service account is looked up on the request thread and captured by
                        // the closure below, so the background work uses this instance.
                        ServiceAccount serviceAccount = serviceAccountManager.GetServiceAccount(existingPlaylistSync.ToServiceAccountId);
                        // ASP.NET runs the queued item outside the request and delays app domain
                        // shutdown while it runs. The caller gets 200 at once and never sees
                        // whether the sync succeeded.
                        HostingEnvironment.QueueBackgroundWorkItem(async state =>
                        {
                            try
                            {
                                await playlistSynchronizationManager.ExecutePlaylistSyncAsync(existingPlaylistSync, serviceAccount, true);
                            }
                            catch (Exception ex)
                            {
                                // Catching here stops the exception from leaving the background
                                // item; a failed run is recorded only in the error log.
                                ErrorLoggingManager.Instance.LogError(ex);
                            }
                        });

                        return HttpStatusCode.OK;
                    };

            Get["GetLogForPlaylistSync", "/PlaylistSync/{countryCode}/playlists/{playlistSyncId}/log", runAsAsync: true] =
                async (parameters, cx) =>
                    {
                        // Query values are read before any other check. An absent or non-numeric
                        // limit falls back to 100, and offset falls back to 0. For example,
                        // ?limit=abc&offset=20 gives limit 100 and offset 20.
                        int limit = Maybe.ToIntOrFallback((string)Request.Query.limit, 100);
                        int offset = Maybe.ToIntOrFallback((string)Request.Query.offset, 0);

                        if (CurrentApplication == null)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = "No application with id " + (string)parameters.playlistSyncId + " found."
                            };
                        }

                        int playlistSyncId = parameters.playlistSyncId;
                        var playlistSync = playlistSynchronizationManager.GetPlaylistSynchronization(playlistSyncId);

                        if (playlistSync == null)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = "No sync with id " + (string)parameters.playlistSyncId + " found."
                            };
                        }
                        // Same ownership rule as the single-sync GET: a sync owned by another
                        // application answers 400.
                        if (playlistSync.ApplicationId != CurrentApplication.ID)
                        {
                            return new Response()
                            {
                                StatusCode = HttpStatusCode.BadRequest,
                                ReasonPhrase = string.Format(
                                    "No sync with id {0} not available for application id {1}", (string)parameters.playlistSyncId,
                                    CurrentApplication.ID)
                            };
                        }

                        // The whole log for the sync is loaded first and only then handed to
                        // Paginate with limit and offset.
                        var logentries = await playlistSynchronizationManager.GetSyncLogAsync(playlistSync);

                        var paginatedList = logentries.Paginate(limit, offset);

                        return Response.AsJson(paginatedList);
                    };

            // The channel routes check no CurrentApplication, so these lists are shared across all
            // applications.
            Get["GetWhitelistedYoutubeChannels", "/PlaylistSync/whitelistedchannels/"]
                = parameters =>
                    {

                        var whitelisted = whitelistingManager.GetWhitelistedChannels();
                        return Response.AsJson(whitelisted);
                    };

            Post["AddWhitelistedYoutubeChannel", "/PlaylistSync/whitelistedchannels/{channel}"]
                = parameters =>
                    {
                        // The channel is taken verbatim from the URL segment and passed on
                        // unchanged.
                        string channel = parameters.channel;

                        whitelistingManager.AddWhitelistedChannel(channel);
                        return HttpStatusCode.OK;
                    };

            Delete["DeleteWhitelistedYoutubeChannel", "/PlaylistSync/whitelistedchannels/{channel}"]
                = parameters =>
                    {
                        string channel = parameters.channel;

                        whitelistingManager.DeleteWhitelistedChannel(channel);
                        return HttpStatusCode.OK;
                    };

            Get["GetBlacklistedYoutubeChannels", "/PlaylistSync/blacklistedchannels/"]
                = parameters =>
                    {

                        var blacklisted = whitelistingManager.GetBlacklistedChannels();
                        return Response.AsJson(blacklisted);
                    };

            // Despite the route name, this route adds the channel to the blacklist.
            Post["UpdateBlacklistedYoutubeChannel", "/PlaylistSync/blacklistedchannels/{channel}"]
                = parameters =>
                    {
                        string channel = parameters.channel;

                        whitelistingManager.AddBlacklistedChannel(channel);
                        return HttpStatusCode.OK;
                    };

            Delete["DeleteBlacklistedYoutubeChannel", "/PlaylistSync/blacklistedchannels/{channel}"]
                = parameters =>
                    {
                        string channel = parameters.channel;

                        whitelistingManager.DeleteBlacklistedChannel(channel);
                        return HttpStatusCode.OK;
                    };
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure returns: application present, then a
        /// body with non-blank FromPlaylistId and ToPlaylistId, then no existing sync to that
        /// ToPlaylistId (409), then the service account. On success the result is whatever
        /// ValidateServiceAccount returns, which replaces the default valid object. The parameters
        /// argument is only read to build the missing-application message.
        /// </summary>
        private SyncValidation ValidateSyncAdd(
            Application currentApplication,
            PlaylistSync playlistSync,
            dynamic parameters)
        {
            var validation = new SyncValidation()
            {
                IsValid = true
            };

            if (currentApplication == null)
            {
                validation.IsValid = false;
                validation.StatusCode = HttpStatusCode.BadRequest;
                validation.ErrorMessage =
                    string.Format("No application with id {0} found.", (string)parameters.playlistSyncId);
                return validation;
            }

            if (playlistSync == null || string.IsNullOrWhiteSpace(playlistSync.FromPlaylistId) ||
                string.IsNullOrWhiteSpace(playlistSync.ToPlaylistId))
            {
                // This case sets no ErrorMessage, so the response carries only the 400 status with
                // an empty reason.
                validation.IsValid = false;
                validation.StatusCode = HttpStatusCode.BadRequest;
                return validation;
            }

            // Looks the sync up by target playlist id. Unlike the update check, Active is not
            // considered, so even an inactive sync to the same target blocks creation.
            var existingPlaylistSync = _playlistSynchronizationManager.GetPlaylistSynchronization(playlistSync.ToPlaylistId);

            if (existingPlaylistSync != null)
            {
                validation.IsValid = false;
                validation.ErrorMessage = string.Format("Playlist sync to playlist with id {0} already exists (Playlist sync ID: {1})", playlistSync.ToPlaylistId, existingPlaylistSync.Id);
                validation.StatusCode = HttpStatusCode.Conflict;
                return validation;
            }

            validation = ValidateServiceAccount(currentApplication, playlistSync);

            return validation;
        }

        /// <summary>
        /// Order: the stored sync must exist (otherwise 204 with a message), then the active-target
        /// conflict check, then ownership (409), then ValidateServiceAccount. The conflict check
        /// runs before ownership, so it may answer 409 for a sync owned by another application.
        /// </summary>
        private SyncValidation ValidateSyncUpdate(
            Application currentApplication,
            PlaylistSync playlistSync)
        {
            var validation = new SyncValidation()
            {
                IsValid = true
            };

            var existingPlaylistSync = _playlistSynchronizationManager.GetPlaylistSynchronization(playlistSync.Id);

            if (existingPlaylistSync == null)
            {
                validation.IsValid = false;
                validation.StatusCode = HttpStatusCode.NoContent;
                validation.ErrorMessage = $"No playlist sync with id {playlistSync.Id} found";
                return validation;
            }

            var playlistWithToAlreadySyncedId = _playlistSynchronizationManager.GetPlaylistSynchronization(playlistSync.ToPlaylistId);

            // A conflict needs all three conditions: the updated sync is active, another sync to
            // the same target is active, and that sync has a different Id. For example, updating
            // sync 5 to target abc while active sync 9 targets abc gives 409. If sync 9 is
            // inactive, the body sets Active false, or the match is sync 5 itself, the check
            // passes.
            if (playlistWithToAlreadySyncedId != null && playlistSync.Active &&
                playlistWithToAlreadySyncedId.Active &&
                playlistWithToAlreadySyncedId.Id != playlistSync.Id)
            {
                validation.IsValid = false;
                validation.StatusCode = HttpStatusCode.Conflict;
                validation.ErrorMessage = $"Active playlist sync to playlist with id {playlistSync.ToPlaylistId} already exists (Playlist sync ID: {playlistWithToAlreadySyncedId.Id})";
                return validation;
            }

            // Runs only after the stored sync is found, so existingPlaylistSync is non-null here;
            // a null application is reported with the same 409 as a foreign owner.
            if (currentApplication == null || currentApplication.ID != existingPlaylistSync.ApplicationId)
            {
                validation.IsValid = false;
                validation.StatusCode = HttpStatusCode.Conflict;
                validation.ErrorMessage =
                    $"Application does not have access to playlist sync with id {existingPlaylistSync.Id}";
                return validation;
            }

            validation = ValidateServiceAccount(currentApplication, playlistSync);

            return validation;
        }

        /// <summary>
        /// The account named by ToServiceAccountId must exist and belong to the current
        /// application. Both callers have already rejected a null currentApplication, which the
        /// ApplicationId comparison below depends on.
        /// </summary>
        private SyncValidation ValidateServiceAccount(
            Application currentApplication,
            PlaylistSync playlistSync)
        {
            SyncValidation validation = new SyncValidation()
            {
                IsValid = true
            };

            ServiceAccount serviceAccount = _serviceAccountManager.GetServiceAccount(playlistSync.ToServiceAccountId);
            if (serviceAccount == null)
            {
                // This case sets no StatusCode, so the returned object keeps the default value of
                // its StatusCode property.
                validation.IsValid = false;
                validation.ErrorMessage = string.Format("No service account with ID {0}", playlistSync.ToServiceAccountId);
                return validation;
            }
            // An account that exists but belongs to another application gives 403 with both
            // application ids in the message.
            if (serviceAccount.ApplicationId != currentApplication.ID)
            {
                validation.IsValid = false;
                validation.ErrorMessage = string.Format("Service account not in requested market. Service account in market {0}, request in market {1}",
                    serviceAccount.ApplicationId, currentApplication.ID);
                validation.StatusCode = HttpStatusCode.Forbidden;
            }
            return validation;
        }
    }
}
