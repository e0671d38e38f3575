/*
 * Mirrors a source playlist's tracks into a YouTube playlist. UpdatePlaylistTracks drives each
 * run. It maps every distinct source track to a video ID, reusing recent mappings stored through
 * SynchronizationTrackManager and otherwise searching YouTube and scoring the results with
 * MatchVideos. It then splices in the user-chosen videos from InsertMedia. That ordered list is
 * diffed against the target playlist to delete surplus copies, add missing videos and delete stray
 * ones, and a second pass moves items into their desired positions. Finally SetPlaylistInfo
 * rewrites the title and description, and the counts and change flag gathered along the way are
 * returned in a PlaylistSynchronizationResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using MoreLinq;
using NLog;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.YouTube.Api;
using ServiceType = Sony.Norraro.Contracts.Definitions.ServiceType;

namespace Sony.Norraro.PlaylistSynchronization.Synchronizer
{
    /// <summary>
    /// Implements ISynchronizer for YouTube targets. Collaborators are injected once and reused
    /// across calls, and the phrase lists below are fixed tables consulted when building search
    /// queries and filtering search results.
    /// </summary>
    public class YoutubeSynchronizer : ISynchronizer
    {
        private readonly YouTubeApi _youtubeApi;
        private readonly SynchronizationTrackManager _synchronizationTrackManager;
        private readonly FlaggedChannelsManager _flaggedChannelsManager;
        private readonly Logger _logger;
        private readonly ErrorLoggingManager _errorLoggingManager;
        /// <summary>
        /// Suffixes appended to the normalized artist name in LooksOfficial. A channel display name
        /// equal to the artist name plus any of these counts as official, case ignored; e.g. artist
        /// "Blue Rooms" yields "BlueRoomsofficiel" and "BlueRoomschannel" among the variations.
        /// </summary>
        private readonly List<string> _officialLookingSuffixes = new List<string>
        {
            "official", "officiel", "offiziell", "ufficiale", "offisiell", "oficial", "officiell", "channel"
        };

        /// <summary>
        /// If the extra info taken from a track name contains any of these anywhere,
        /// StripBlacklistedInfo discards the whole extra info, so it never reaches the search
        /// query.
        /// </summary>
        private readonly List<string> _blacklistedPartialPhrases = new List<string>
        {
            "remaster", "album", "full length"
        };

        /// <summary>
        /// Phrases cut out of the extra info by StripBlacklistedInfo while the remaining words are
        /// kept and still added to the query.
        /// </summary>
        private readonly List<string> _blacklistedExactPhrases = new List<string>
        {
            "single version", "radio edit", "single edit", "radio version", "radio mix", "single mix", "stereo version", "extended version", "original mix", "single remix"
        };

        /// <summary>
        /// Words that disqualify a search result whose title contains them, unless the track name
        /// or one of its artists itself contains the word (see ContainsNoBlacklistedWords).
        /// </summary>
        private readonly List<string> _blacklistedYouTubeTitleWords = new List<string>
        {
            "karaoke", "behind the scenes"
        };

        public YoutubeSynchronizer(YouTubeApi youtubeApi, SynchronizationTrackManager synchronizationTrackManager, FlaggedChannelsManager flaggedChannelsManager, ErrorLoggingManager errorLoggingManager)
        {
            _youtubeApi = youtubeApi;
            _synchronizationTrackManager = synchronizationTrackManager;
            _flaggedChannelsManager = flaggedChannelsManager;
            _errorLoggingManager = errorLoggingManager;

            // The logger is fetched by the fixed name PlaylistSynchronization, so its output
            // follows whatever routing that named logger has.
            _logger = LogManager.GetLogger("PlaylistSynchronization");
        }

        public async Task<PlaylistSynchronizationResult> CopyToPlaylistAsync(GenericPlaylist genericPlaylist, Data.PlaylistSynchronization playlistSynchronization, ServiceAccount toAccount)
        {
            // Builds an authenticated client for the target account and hands all work to
            // UpdatePlaylistTracks.
            _logger.Debug("Begin copy from Spotify playlist {0} to youtube: {1}", genericPlaylist.Name, playlistSynchronization.ToPlaylistId);
            var youtubeClient = _youtubeApi.GetAuthenticatedYoutubeApi(toAccount);
            return await UpdatePlaylistTracks(playlistSynchronization, genericPlaylist, youtubeClient);
        }

        /// <summary>
        /// Runs in fixed phases: map source tracks to videos, compute all three diffs from the
        /// single snapshot fetched at the start, apply the duplicate deletions, additions and stray
        /// removals, then reload the playlist and reorder it to match the mapped list. Title and
        /// description are written last.
        /// </summary>
        public async Task<PlaylistSynchronizationResult> UpdatePlaylistTracks(Data.PlaylistSynchronization playlistSynchronization, GenericPlaylist sourcePlaylist, AuthenticatedYoutubeApi authClient)
        {
            var result = new PlaylistSynchronizationResult();
            var targetPlaylistItems = await authClient.GetAllPlaylistItemsAsync(playlistSynchronization.ToPlaylistId);
            // A null item list is fatal for the whole run and surfaces as
            // PlaylistSynchronizationException; an empty playlist is an ordinary list and the run
            // carries on.
            if (targetPlaylistItems == null)
            {
                throw new PlaylistSynchronizationException("Could not get youtube playlist items for " + playlistSynchronization.ToPlaylistId);
            }

            // Keeps the first track for each SpotifyUri. Two URIs can still map to one video,
            // which GetTrackMappings removes again by video ID.
            var distinctTracks = sourcePlaylist.Tracks.DistinctBy(t => t.SpotifyUri).ToList();
            var sourceSynchronizationTracks = await GetTrackMappings(distinctTracks, authClient);
            // User-chosen videos are merged after mapping, so the diff and reorder steps below
            // treat them exactly like mapped tracks and count them in the final order.
            sourceSynchronizationTracks = await InsertSelectedVideos(sourceSynchronizationTracks, playlistSynchronization, authClient);

            //if a track is duplicated locally, the youtube api only lets us delete one instance of it.  Repeat until only one instance is listed
            var duplicateItemsToRemove = GetTrackDuplicatesToRemove(targetPlaylistItems, sourceSynchronizationTracks);
            _logger.Debug("In target playlist there are {0} duplicate videos which need to be removed individually: {1}", duplicateItemsToRemove.Count,
                string.Join(",", duplicateItemsToRemove.Select(t => t.snippet.resourceId.videoId)));
            // Stray items are those whose video no longer appears among the mapped tracks, and
            // every copy of such a video is removed. Surplus copies of wanted videos come from the
            // duplicate list instead.
            var itemsToRemove = GetPlaylistItemsToRemove(targetPlaylistItems, sourceSynchronizationTracks, duplicateItemsToRemove);
            _logger.Debug("In target playlist there are {0} videos which need to be removed: {1}", itemsToRemove.Count, string.Join(",", itemsToRemove.Select(t => t.snippet.title)));
            // Set difference on video IDs, so a video already present at least once is never added
            // again and no ID is returned twice.
            var videosToAdd = GetVideosToAdd(targetPlaylistItems, sourceSynchronizationTracks);
            _logger.Debug("There are {0} videos that need to be added: {1}", videosToAdd.Count, string.Join(",", videosToAdd.Select(t => t)));

            if (duplicateItemsToRemove.Any())
            {
                await authClient.DeletePlaylistItemsAsync(duplicateItemsToRemove);
                result.DeletedDuplicates = duplicateItemsToRemove.Count;
                result.MadeChange = true;
            }

            if (videosToAdd.Any())
            {
                foreach (var videoId in videosToAdd)
                {
                    var playlistItem = new Id { videoId = videoId };
                    // The insert position is the video's index in the mapped list; e.g. a video at
                    // index 3 of the desired order is added at position 3. Single expects exactly
                    // one entry per video ID.
                    var position = sourceSynchronizationTracks.ItemIndex().Single(p => p.Item.TrackId == videoId).Index;
                    await authClient.AddVideoToPlaylistAsync(playlistSynchronization.ToPlaylistId, playlistItem, position);
                    result.MadeChange = true;
                }
                result.AddedTracks = videosToAdd.Count;
            }

            if (itemsToRemove.Any())
            {
                await authClient.DeletePlaylistItemsAsync(itemsToRemove);
                result.MadeChange = true;
                result.DeletedTracks = itemsToRemove.Count;
            }

            // Reloaded because the additions and deletions shifted positions in the earlier
            // snapshot; its count is reported as the synced total.
            var reorderedList = await authClient.GetAllPlaylistItemsAsync(playlistSynchronization.ToPlaylistId);

            result.SyncedTrackCount = reorderedList.Count;

            foreach (var track in sourceSynchronizationTracks)
            {
                
                //position corresponds to the position where the track should be, so only reorder tracks that differ
                var desiredPosition = sourceSynchronizationTracks.IndexOf(track);
                // Looks the item up by video ID in the local copy; Single expects each wanted
                // video to appear once, which the duplicate deletion above provides.
                var playlistItem = reorderedList.Single(t => t.snippet.resourceId.videoId == track.TrackId);
                var existingPosition = reorderedList.IndexOf(playlistItem);
                if (existingPosition != desiredPosition)
                {
                    _logger.Debug("Moving track {0} from {1} to {2}", track.TrackId, existingPosition, desiredPosition);
                    playlistItem.snippet.position = desiredPosition;
                    await authClient.UpdatePlaylistItemAsync(playlistItem);
                    result.MadeChange = true;
                    // Mirrors the server-side move in the local list so the indexes used for later
                    // tracks stay accurate without another fetch; e.g. moving index 4 to 1 shifts
                    // the items at 1 to 3 down by one.
                    reorderedList = this.Move(reorderedList, existingPosition, desiredPosition);
                }
            }

            await SetPlaylistInfo(sourcePlaylist, sourceSynchronizationTracks, playlistSynchronization, authClient);

            return result;
        }

        /// <summary>
        /// Reads the current playlist, picks the description and title by their FieldCopyMode and
        /// writes both back in a single update. Any other copy mode keeps the existing description,
        /// and the title is only written when the chosen value is not blank.
        /// </summary>
        private async Task SetPlaylistInfo(GenericPlaylist sourcePlaylist, List<SynchronizationTrack> sourceSynchronizationTracks, Data.PlaylistSynchronization playlistSynchronization, AuthenticatedYoutubeApi authClient)
        {
            //update the description
            var playlist = await authClient.GetPlaylistAsync(playlistSynchronization.ToPlaylistId);
            // The track listing uses source tracks whose ISRC equals that of some mapped track,
            // kept in source order.
            var trackList = sourcePlaylist.Tracks.Where(track => sourceSynchronizationTracks.Any(syncTrack => track.ISRC == syncTrack.ISRC));
            var description = playlist.snippet.description;
            if (playlistSynchronization.DescriptionCopyMode == FieldCopyMode.CopySource)
            {
                description = sourcePlaylist.Description;
            }
            else if (playlistSynchronization.DescriptionCopyMode == FieldCopyMode.UseSetting)
            {
                description = playlistSynchronization.Description;
            }

            if (playlistSynchronization.AppendTrackList)
            {
                // A blank line separates the listing from existing text; an empty or
                // whitespace-only description gets no separator, and a null one becomes empty
                // here.
                description += string.IsNullOrWhiteSpace(description) ? string.Empty : Environment.NewLine + Environment.NewLine;
                var trackListText = trackList.Select(t => $"{string.Join(", ", t.Artists)} - {t.Name}");
                foreach (var text in trackListText)
                {
                    // Caps the description at 5000 characters. The loop stops at the first line
                    // that would pass the cap, so later shorter lines are not tried; e.g. at 4990
                    // characters a 12-character line plus a two-character newline makes 5004 and
                    // ends the listing.
                    if (description.Length + text.Length + Environment.NewLine.Length > 5000)
                    {
                        break;
                    }
                    description = description + text + Environment.NewLine;
                }
            }

            // Links are flattened after the listing is appended, so the whole final text goes
            // through the HTML parser.
            description = StripDescriptionLinks(description);

            playlist.snippet.description = description;

            //update the title
            var title = string.Empty;
            if (playlistSynchronization.TitleCopyMode == FieldCopyMode.CopySource)
            {
                title = sourcePlaylist.Name;
            }
            else if (playlistSynchronization.TitleCopyMode == FieldCopyMode.UseSetting)
            {
                title = playlistSynchronization.Title;
            }

            // A blank chosen title, including the default empty string for other copy modes,
            // leaves the playlist's current title in place.
            if (!string.IsNullOrWhiteSpace(title))
            {
                playlist.snippet.title = title;
            }

            await authClient.UpdatePlaylistAsync(playlist);
        }

        /// <summary>
        /// Moves one element within the same list instance and returns it. The target index is
        /// clamped to the count after removal, so an index past the end appends; e.g. moving index
        /// 0 to 9 in a five-item list removes it, clamps 9 to 4 and puts the item last.
        /// </summary>
        public List<T> Move<T>(List<T> list, int oldIndex, int newIndex)
        {
            // local variables
            T tmp = list[oldIndex];
            // remove from original position
            list.RemoveAt(oldIndex);
            // insert at new position
            newIndex = Math.Min(list.Count, newIndex);
            list.Insert(newIndex, tmp);
            // return list
            return list;
        }

        /// <summary>
        /// Considers only items whose video is wanted, groups them by video ID, and for each group
        /// of two or more keeps the item with the latest publishedAt and returns the others for
        /// deletion. Items of unwanted videos are left to GetPlaylistItemsToRemove.
        /// </summary>
        private List<PlaylistItem> GetTrackDuplicatesToRemove(List<PlaylistItem> allPlaylistTrackItems, List<SynchronizationTrack> sourceSynchronizationTracks)
        {
            var tracksToDelete = new List<PlaylistItem>();
            var trackLookup = Enumerable.ToHashSet(sourceSynchronizationTracks.Select(t => t.TrackId));

            foreach (var byTrack in allPlaylistTrackItems.Where(i => trackLookup.Contains(i.snippet.resourceId.videoId)).GroupBy(g => g.snippet.resourceId.videoId).Where(c => c.Count() > 1))
            {
                var tracksToKeepSorted = byTrack.OrderByDescending(r => r.snippet.publishedAt); //publishedAt is a string but it is sorted correctly this way.
                tracksToDelete.AddRange(tracksToKeepSorted.Skip(1));
            }

            return tracksToDelete;
        }

        private List<PlaylistItem> GetPlaylistItemsToRemove(List<PlaylistItem> currentItems, List<SynchronizationTrack> sourceSynchronizationTracks, List<PlaylistItem> duplicateTracksToRemove)
        {
            // Both checks are linear scans per item, so the cost grows with items times tracks.
            return currentItems.Where(i => sourceSynchronizationTracks.All(t => t.TrackId != i.snippet.resourceId.videoId)).Where(i => duplicateTracksToRemove.All(dt => dt.snippet.resourceId.videoId != i.snippet.resourceId.videoId)).ToList();
        }

        private List<string> GetVideosToAdd(List<PlaylistItem> currentItems, List<SynchronizationTrack> sourceSynchronizationTracks)
        {
            // Except keeps the mapped order and drops repeats, so missing IDs come back in the
            // order of the desired playlist.
            return sourceSynchronizationTracks.Select(t => t.TrackId).Except(currentItems.Select(i => i.snippet.resourceId.videoId)).ToList();
        }

        /// <summary>
        /// Builds the ordered video list for the source tracks. A stored mapping is reused only if
        /// it was matched within the last three days and its video is still returned with an upload
        /// status other than rejected; every other track is searched again and the new mapping
        /// saved. Tracks with no match are left out, so the result can be shorter than the input.
        /// </summary>
        private async Task<List<SynchronizationTrack>> GetTrackMappings(List<GenericTrack> sourceTracks, AuthenticatedYoutubeApi authClient)
        {
            //as mappings to spotify isrcs are cached in our DB already, we definitely want to use those
            //remove musically non-existant videos so we can research them.
            var previouslySynchronizedTracks = _synchronizationTrackManager.GetSynchronizedTracks(sourceTracks.Select(t => t.ISRC).ToList(), ServiceType.YouTube);
            // E.g. a mapping matched four days ago is dropped here and its track is searched
            // afresh below.
            previouslySynchronizedTracks = previouslySynchronizedTracks.Where(t => t.MatchDate > DateTime.UtcNow.AddDays(-3)).ToList();
            IEnumerable<FullVideoItem> videoLookup = new List<FullVideoItem>();
            if (previouslySynchronizedTracks.Any())
            {
                var videos = await authClient.GetAllVideosAsync(previouslySynchronizedTracks.Select(t => t.TrackId).ToList());
                videoLookup = videos.Where(v => v.status.uploadStatus != "rejected");
            }
            // A stored mapping whose video was not returned by the lookup, or was rejected, is
            // discarded, which sends its track to a fresh search.
            previouslySynchronizedTracks = previouslySynchronizedTracks.Where(t => videoLookup.Any(v => v.id == t.TrackId)).ToList();

            var allSynchronizedTracks = new List<SynchronizationTrack>();

            //search youtube for each track ISRC that we don't already have a mapping for, then save to db
            //this results in a potential live search API usage of sources.Count (if we don't have any of the tracks mapped yet)
            foreach (var genericTrack in sourceTracks)
            {
                // The ISRC match ignores case; when several stored rows share an ISRC the first
                // one is used.
                var alreadyScoredVideo = previouslySynchronizedTracks.FirstOrDefault(t => t.ISRC.Equals(genericTrack.ISRC, StringComparison.InvariantCultureIgnoreCase));
                if (alreadyScoredVideo == null)
                {
                    var videoId = await FindYouTubeVideoAsync(genericTrack, authClient);
                    if (videoId != null)
                    {
                        // The mapping is saved even when the video is already taken by an earlier
                        // track, so every ISRC keeps its own stored row.
                        var savedTrack = _synchronizationTrackManager.SaveSynchronizationTrack(genericTrack.ISRC, ServiceType.YouTube, videoId);
                        // A freshly found video already in the list for an earlier track is not
                        // added a second time; the comparison ignores case.
                        if (!allSynchronizedTracks.Any(t => t.TrackId.Equals(videoId, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            allSynchronizedTracks.Add(savedTrack);
                        }
                    }
                }
                else
                {
                    // Reused mappings skip that check; the DistinctBy on return removes any
                    // repeated video ID, keeping its first position.
                    allSynchronizedTracks.Add(alreadyScoredVideo);
                }
            }
            //avoid duplicate tracks for classical music, for instance
            return allSynchronizedTracks.DistinctBy(t => t.TrackId).ToList();
        }

        /// <summary>
        /// Searches, fetches the channels of all results to learn their display names, and hands
        /// both to MatchVideos. Returns null when the search gives nothing or no result survives
        /// the filters.
        /// </summary>
        public async Task<string> FindYouTubeVideoAsync(GenericTrack genericTrack, AuthenticatedYoutubeApi authClient)
        {
            var searchItems = await SearchVideos(genericTrack, authClient);
            if (searchItems != null && searchItems.Any())
            {
                var channelResult = await authClient.GetChannelsAsync(searchItems.Select(r => r.snippet.channelId).ToList());
                var displayNamesPerChannelId = new Dictionary<string, string>();
                if (channelResult != null && channelResult.items.Any())
                {
                    // Channels sharing a display title are reduced to the first one; a result
                    // whose channel is missing from the map is judged by its search channel title
                    // alone.
                    displayNamesPerChannelId = channelResult.items.DistinctBy(d => d.snippet.title).ToDictionary(d => d.id, d => d.snippet.title);
                }

                var matchedVideo = MatchVideos(searchItems, displayNamesPerChannelId, genericTrack);
                if (matchedVideo != null)
                {
                    return matchedVideo.id.videoId;
                }
            }

            return null;
        }

        /// <summary>
        /// Filters, then ranks the search results. Preference order is a channel title containing
        /// the label below, then a whitelisted channel, then an official-looking channel, then any
        /// surviving result. Within each tier the first result in search order wins, and null is
        /// returned when nothing survives the filters.
        /// </summary>
        public SearchItem MatchVideos(List<SearchItem> searchItems, Dictionary<string, string> displayNamesPerChannelId, GenericTrack genericTrack)
        {
            //We do not allow youtube results which do not have the track, or artist name in the title.  This filter is the equivalent of instant-restricted,
            //since there is not an easy way to load preferences into this code that creates the mappings
            var allowedItems = searchItems.Where(v => NameMatches(v.snippet.title, genericTrack)).ToList();
            //Next, we filter out all results with blacklisted words in the youtube title (karaoke, behind the scenes)
            allowedItems = allowedItems.Where(v => ContainsNoBlacklistedWords(v.snippet.title, genericTrack)).ToList();
            //next we filter out all channels with strikes, we don't want to be dealing with them.
            allowedItems = allowedItems.Where(v => !FromBlacklistedChannel(v)).ToList();
            //if it appears like a vevo channel filter only to those channels
            var vevoMatches = allowedItems.Where(v => Contains(v.snippet.channelTitle, "vevo")).ToList();
            if (vevoMatches.Any())
            {
                return vevoMatches.First();
            }

            //Take any results that are whitelisted
            var whiteListMatches = allowedItems.Where(FromWhitelistedChannel).ToList();

            if (whiteListMatches.Any())
            {
                return whiteListMatches.First();
            }

            //MusicBrainz ideally should have hooks to YouTube channel Ids on the artist listing, AND hooks to the playlist and track ids so we know if it is an official source.
            //Given that information is not available, we are left to evaluate the name.  We remove Unicode charaters, and special characters, and spaces, diacritics.
            //Then identify whether the channel is the artist channel name, or the artist name + some common	official suffix
            var firstChoice = allowedItems.Where(v => LooksOfficial(v, displayNamesPerChannelId.ContainsKey(v.snippet.channelId) ? displayNamesPerChannelId[v.snippet.channelId] : null, genericTrack)).ToList().FirstOrDefault();
            if (firstChoice != null)
            {
                return firstChoice;
            }

            //Failing that we select the first remaining result
            var fallbackChoice = allowedItems.FirstOrDefault();
            return fallbackChoice;
        }

        /// <summary>
        /// A channel counts as whitelisted when any listed entry equals its title or its ID, case
        /// ignored; the list is requested from the manager on every call, once per result.
        /// </summary>
        private bool FromWhitelistedChannel(SearchItem searchItem)
        {
            return _flaggedChannelsManager.GetWhitelistedChannels().Any(channel =>
                  channel.Equals(searchItem.snippet.channelTitle, StringComparison.InvariantCultureIgnoreCase)
                  || channel.Equals(searchItem.snippet.channelId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Same test as the whitelist, against the blacklisted entries; a match by title or by ID
        /// removes the result before ranking.
        /// </summary>
        private bool FromBlacklistedChannel(SearchItem searchItem)
        {
            return _flaggedChannelsManager.GetBlacklistedChannels().Any(channel =>
                 channel.Equals(searchItem.snippet.channelTitle, StringComparison.InvariantCultureIgnoreCase)
                 || channel.Equals(searchItem.snippet.channelId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Title-only test: accepts a channel title equal to the normalized first artist, or that
        /// name plus "official", case ignored.
        /// </summary>
        private bool LooksOfficialV1(SearchItem v, GenericTrack genericTrack)
        {
            //version 1, does not look at the display name for the channel
            var officialChannelVariations = new List<string>();

            //remove diacritics, special characters and spaces
            var artist = genericTrack.Artists.First();
            artist = TextUtility.RemoveAccent(artist);
            artist = TextUtility.RemoveSpecialCharacters(artist);
            artist = artist.Replace(" ", string.Empty);

            officialChannelVariations.Add(artist);
            officialChannelVariations.Add(artist + "official");

            return officialChannelVariations.Any(channelVariation => v.snippet.channelTitle.Equals(channelVariation, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Normalizes the first artist by removing accents, special characters and spaces, then
        /// tests the channel display name, normalized the same way, against the name alone and the
        /// name plus each suffix. If no display name is known or none matches, it falls back to
        /// comparing the search channel title with the name and the name plus "official" only; e.g.
        /// "Blue Rooms" matches a display name "Blue Rooms Officiel".
        /// </summary>
        private bool LooksOfficial(SearchItem v, string channelDisplayName, GenericTrack genericTrack)
        {
            //remove diacritics, special characters and spaces
            var normalizedArtistName = genericTrack.Artists.First();
            normalizedArtistName = TextUtility.RemoveAccent(normalizedArtistName);
            normalizedArtistName = TextUtility.RemoveSpecialCharacters(normalizedArtistName);
            normalizedArtistName = normalizedArtistName.Replace(" ", string.Empty);

            if (!string.IsNullOrWhiteSpace(channelDisplayName))
            {
                //for the display name, remove diacritics, special characters, convert spaces to empty
                var normalizedChannelName = TextUtility.RemoveAccent(channelDisplayName);
                normalizedChannelName = TextUtility.RemoveSpecialCharacters(normalizedChannelName);
                normalizedChannelName = normalizedChannelName.Replace(" ", string.Empty);

                //then compare to various official suffix names
                var displayNameVariations = new List<string> { normalizedArtistName };
                displayNameVariations.AddRange(_officialLookingSuffixes.Select(suffix => normalizedArtistName + suffix));
                if (displayNameVariations.Any(displayNameVariation => displayNameVariation.Equals(normalizedChannelName, StringComparison.CurrentCultureIgnoreCase)))
                {
                    return true;
                }
            }

            //if youtube data api failed to give the channel name, or the channel name does not match, we check the channel title
            return new List<string> { normalizedArtistName, normalizedArtistName + "official" }
                .Any(channelVariation => v.snippet.channelTitle.Equals(channelVariation, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// A result passes only if its normalized title contains the normalized track name as whole
        /// space-bounded text and its raw title contains some variation of the primary artist. E.g.
        /// "Hello (Live)" normalizes to "hello", which is found in "Artist - Hello Official" but
        /// not in "Helloween".
        /// </summary>
        private bool NameMatches(string title, GenericTrack genericTrack)
        {
            var normalizedTrackTitle = GetNormalizedTrackName(genericTrack.Name);
            var normalizedYoutubeTitle = GetNormalizedYoutubeTitle(title);

            //track must be the full title, or follow the "Artist - " syntax
            if (!ContainsFullTitle(normalizedYoutubeTitle, normalizedTrackTitle))
            {
                return false;
            }

            //We insist on the primary artist being listed
            var primaryArtist = genericTrack.Artists.First();
            var artistVariations = TextUtility.GetArtistVariations(primaryArtist);
            // The artist check runs on the raw title, not the normalized one.
            if (!artistVariations.Any(a => Contains(title, a)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// E.g. a track named "Karaoke Night" can still match a title containing karaoke, because
        /// that word is removed from the list for this track.
        /// </summary>
        private bool ContainsNoBlacklistedWords(string title, GenericTrack genericTrack)
        {
            //we remove any blacklisted youtube title words that are in the track title or the artist
            var filteredBlacklistedWords = _blacklistedYouTubeTitleWords.Where(word => genericTrack.Name.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) < 0)
                .Where(word => !genericTrack.Artists.Any(artist => artist.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
            //then if the youtube title contains any of them, it does not match
            if (filteredBlacklistedWords.Any(word => title.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                return false;
            }

            return true;
        }

        private bool Contains(string text, string searchTerm)
        {
            // Culture-invariant, case-insensitive substring test; an empty search term always
            // matches.
            return text.IndexOf(searchTerm, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        private bool ContainsFullTitle(string text, string searchTerm)
        {
            // Whole-text test: the term must sit between spaces, open the text followed by a
            // space, or close it preceded by a space. A title that is exactly the term, with no
            // space around it, does not match.
            return Contains(text, " " + searchTerm + " ") || text.StartsWith(searchTerm + " ", StringComparison.InvariantCultureIgnoreCase) || text.EndsWith(" " + searchTerm, StringComparison.InvariantCultureIgnoreCase);
        }

        private string GetNormalizedYoutubeTitle(string title)
        {
            return TextUtility.RemoveSpecialCharacters(TextUtility.RemoveAccent(title)).Trim();
        }

        private string GetNormalizedTrackName(string title)
        {
            // Extra info is stripped first, so the parentheses and dashes are still in their raw
            // form when removed; the result is lowercase.
            return TextUtility.RemoveSpecialCharacters(TextUtility.RemoveAccent(StripExtraTrackInfo(title))).Trim();
        }

        /// <summary>
        /// Lowercases, removes each shortest parenthesized span, then cuts from the first dash to
        /// the end. E.g. "Song (Live) - Radio Edit" becomes "song  " before callers trim, and a
        /// hyphen inside a word also cuts, so "Re-Wind" gives "re".
        /// </summary>
        private static string StripExtraTrackInfo(string normalizedTitle)
        {
            //We remove anything in parenthesis, to exclude remaster version and the like
            normalizedTitle = Regex.Replace(normalizedTitle.ToLowerInvariant(), "\\(.*?\\)", string.Empty);
            //We also remove anything after a dash to exclude "single version" extended by spotify
            normalizedTitle = Regex.Replace(normalizedTitle, "-.*$", string.Empty);
            return normalizedTitle;
        }

        /// <summary>
        /// Runs two searches, one with the artist and stripped track name in quotes and one
        /// without, each asking for 25 results. They are merged with the quoted results first and
        /// repeated video IDs dropped.
        /// </summary>
        public async Task<List<SearchItem>> SearchVideos(GenericTrack genericTrack, AuthenticatedYoutubeApi authClient)
        {
            var primaryArtist = genericTrack.Artists.FirstOrDefault();

            var normalizedTrackName = StripExtraTrackInfo(genericTrack.Name);
            //parenthesis values strings
            var specialInfo = string.Empty;
            // Extra info starts as the first parenthesized span without its brackets; e.g. "Song
            // (Live)" gives "Live".
            var matches = Regex.Match(genericTrack.Name, "\\(.*?\\)");
            if (matches.Success)
            {
                specialInfo = matches.Groups[0].Value.Replace("(", string.Empty).Replace(")", string.Empty).Trim();
            }

            //version values in unparenthesized text
            matches = Regex.Match(genericTrack.Name, "-.*$");
            // When the name also has a dash, the text after it replaces the parenthesized info;
            // e.g. "Song - Single Version" gives "Single Version", which StripBlacklistedInfo then
            // reduces to empty.
            if (matches.Success)
            {
                specialInfo = matches.Groups[0].Value.Replace("-", string.Empty).Trim();
            }

            // With no artists the primary artist is null and the query starts with " - ".
            var searchQueryNoQuotes = primaryArtist + " - " + normalizedTrackName;
            var searchQuery = "\"" + searchQueryNoQuotes + "\"";
            if (!string.IsNullOrWhiteSpace(specialInfo))
            {
                // The blacklists are applied after the blank test, so the info can still end up
                // empty and leave a trailing space in both queries.
                specialInfo = StripBlacklistedInfo(specialInfo);
                searchQuery = searchQuery + " " + specialInfo;
                searchQueryNoQuotes = searchQueryNoQuotes + " " + specialInfo;
            }

            var searchResult = await authClient.SearchVideosAsync(searchQuery, 25, CancellationToken.None);
            var searchResultNoQuotes = await authClient.SearchVideosAsync(searchQueryNoQuotes, 25, CancellationToken.None);
            //each search uses 100 quota units
            return searchResult.items.Union(searchResultNoQuotes.items).DistinctBy(i => i.id.videoId).ToList();
        }

        /// <summary>
        /// Returns empty when any partial phrase occurs anywhere; otherwise lowercases the info and
        /// deletes each exact phrase in list order. E.g. "Live Radio Edit" becomes "live ".
        /// </summary>
        private string StripBlacklistedInfo(string specialInfo)
        {
            //if the information extracted from parenthesis is "remaster", "album", or "full length" we clear it completely
            if (_blacklistedPartialPhrases.Any(phrase => specialInfo.IndexOf(phrase, StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                return string.Empty;
            }

            //Otherwise, we attempt to remove all keywords from the string that were used to extract it.  Note that dash and parenthesis are not included in this process.
            _blacklistedExactPhrases.ForEach(exactPhrase =>
            {
                specialInfo = specialInfo.ToLowerInvariant().Replace(exactPhrase.ToLowerInvariant(), string.Empty);
            });

            return specialInfo;
        }

        /// <summary>
        /// Splices user-chosen videos into the mapped list at their requested positions, dropping
        /// IDs that the video lookup does not return or reports as rejected. Videos go in one by
        /// one in the given order, so each position refers to the list as already grown by earlier
        /// insertions; negative positions go to the front and positions past the end append.
        /// </summary>
        private async Task<List<SynchronizationTrack>> InsertSelectedVideos(List<SynchronizationTrack> allTracks, Data.PlaylistSynchronization playlistSync, AuthenticatedYoutubeApi authClient)
        {
            var videosToAdd = playlistSync.InsertMedia;
            //positions are 1-based to the users, but 0-based internally (position is relative to start of playlist)
            videosToAdd?.ForEach(m => m.InsertPosition--);

            if (videosToAdd == null || !videosToAdd.Any())
            {
                return allTracks;
            }

            var allResults = await authClient.GetAllVideosAsync(videosToAdd.Select(v => v.MediaId).ToList());

            //Once we have a bunch of ids, drop the videos whose upload was rejected
            var lookup = allResults.Where(v => v.status.uploadStatus != "rejected");
            videosToAdd = videosToAdd.Where(v => lookup.Any(l => l.id == v.MediaId)).ToList();

            foreach (var video in videosToAdd)
            {
                var newTrack = new SynchronizationTrack { TrackId = video.MediaId };

                // Logs the position as the user gave it, before it is clamped.
                _logger.Log(LogLevel.Info, string.Format("Inserting video with ID {0} into playlist at position {1}.", video.MediaId, video.InsertPosition + 1));

                if (video.InsertPosition < 0)
                {
                    video.InsertPosition = 0;
                }
                // E.g. with 5 tracks, position 5 is inserted at the end through Insert and
                // position 8 is appended.
                if (video.InsertPosition <= allTracks.Count)
                {
                    allTracks.Insert(video.InsertPosition, newTrack);
                }
                else
                {
                    allTracks.Add(newTrack);
                }
            }

            return allTracks;
        }

        /// <summary>
        /// Replaces each anchor's markup in the text with its link text, followed by the URL in
        /// parentheses only for spotify: user, artist, album or track links. Other anchors keep
        /// only their text, and an anchor with neither text nor such a URL becomes empty. Any
        /// exception returns the description unchanged.
        /// </summary>
        private string StripDescriptionLinks(string description)
        {
            var originalDesc = description;
            try
            {
                var parser = new HtmlParser();
                var htmlDocument = parser.ParseDocument(description);
                var anchorElements = htmlDocument.GetElementsByTagName("a");

                foreach (var link in anchorElements)
                {
                    var urlValue = link.GetAttribute("href");
                    var urlTital = link.Text();
                    var newLink = string.Empty;
                    if (!string.IsNullOrWhiteSpace(urlValue))
                    {
                        if (urlValue.StartsWith("spotify:user:")
                            || urlValue.StartsWith("spotify:artist:")
                            || urlValue.StartsWith("spotify:album:")
                            || urlValue.StartsWith("spotify:track:"))
                        {
                            // The spotify: URI is kept as the link when SpotifyLink gives a blank
                            // Url.
                            var processedLink = new SpotifyLink(urlValue, false);
                            var serviceUrl = processedLink.Url;
                            if (!string.IsNullOrWhiteSpace(serviceUrl))
                            {
                                urlValue = serviceUrl;
                            }
                            newLink = "(" + urlValue + ")";
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(urlTital))
                    {
                        newLink = urlTital + (!string.IsNullOrWhiteSpace(newLink) ? " " + newLink : string.Empty);
                    }

                    // Replace changes every identical occurrence of this anchor's markup at once.
                    description = description.Replace(link.OuterHtml, newLink);
                }
            }
            catch (Exception)
            {
                return originalDesc;
            }
            return description;
        }
    }
}
