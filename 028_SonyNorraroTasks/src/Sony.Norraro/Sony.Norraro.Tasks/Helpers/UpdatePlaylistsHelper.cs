/*
 * Builds playlist track records from Spotify Web API models, gives each track an earliest-added
 * date and decides whether a stored track list needs updating. The Build methods turn API playlist
 * items into UpdatePlaylistTrack objects. SetEarliestAddedDateAsync then edits those objects in
 * place, taking dates from the existing stored list and, for charts-owned playlists, from ISRC
 * history. IsTrackListChanged compares the result with the stored list position by position, and
 * CalculateTrackLatestAdded picks the newest valid added date.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Models;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;
using Track = Sony.Norraro.SpotifyWebAPI.Model.Track;

namespace Sony.Norraro.Tasks.Helpers
{
    public class UpdatePlaylistsHelper
    {
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyPlaylistHistoricTrackListManager _historicTrackListManager;

        public UpdatePlaylistsHelper(SpotifyPlaylistManager spotifyPlaylistManager, SpotifyPlaylistHistoricTrackListManager historicTrackListManager)
        {
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _historicTrackListManager = historicTrackListManager;
        }

        /// <summary>
        /// Mutates each entry of playlistTracks: it normalizes the ISRC and sets EarliestAdded.
        /// Nothing is returned.
        /// </summary>
        public async Task SetEarliestAddedDateAsync(List<UpdatePlaylistTrack> playlistTracks, List<UpdatePlaylistTrack> existingTracklist, string playlistId, string ownerUsername)
        {
            // Keys each track id to the smallest EarliestAdded among existing entries that have
            // one, so repeats of a track collapse to their oldest date. For example, entries for
            // id X dated D1 and D2 with D1 < D2 give X → D1.
            Dictionary<string, DateTime> existingDictionary = existingTracklist
                .Where(p => p.EarliestAdded != null)
                .GroupBy(g => g.Track.Id)
                .ToDictionary(k => k.Key, v => v.Min(p => p.EarliestAdded.Value));

            foreach (var track in playlistTracks)
            {
                if (track.Track.Isrc != null)
                {
                    // Removes hyphens so that the later Distinct call and the ISRC history lookup
                    // see one form of each code.
                    track.Track.Isrc = track.Track.Isrc.Replace("-", String.Empty);
                }

                // Starts from the track's own Added date and is replaced only by a usable stored
                // date.
                track.EarliestAdded = track.Added;

                var existingEarliestAdded = existingDictionary.GetValueOrDefault(track.Track.Id);
                // A missing id yields default(DateTime). Both that value and the SQL minimum count
                // as "no stored date". A usable stored date replaces Added even when it is later.
                if (existingEarliestAdded != default && existingEarliestAdded != SqlDateTime.MinValue)
                {
                    track.EarliestAdded = existingEarliestAdded;
                }
            }

            // Spotify Charts updates little to no tracks & playlists including Spotify's marshalling of ids
            // As such look for an earliest added based on ISRC tracking
            if (ownerUsername.Equals("spotifycharts", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only non-blank ISRCs are sent, each once.
                List<string> trackIsrcValues = playlistTracks
                    .Select(p => p.Track.Isrc)
                    .Where(p => !String.IsNullOrWhiteSpace(p))
                    .Distinct()
                    .ToList();

                var trackIsrcEarliestAdded = await _historicTrackListManager.GetEarliestAddedDateAsync(playlistId, trackIsrcValues);
                foreach (var track in playlistTracks.Where(p => !String.IsNullOrWhiteSpace(p.Track.Isrc)))
                {
                    var existingEarliestAdded = trackIsrcEarliestAdded.GetValueOrDefault(track.Track.Isrc);
                    // An ISRC match overrides the id-based value set in the first loop. It uses
                    // the same sentinel checks.
                    if (existingEarliestAdded != default && existingEarliestAdded != SqlDateTime.MinValue)
                    {
                        track.EarliestAdded = existingEarliestAdded;
                    }
                }
            }
        }

        /// <summary>
        /// The comparison depends on order. It returns true on a count mismatch or at the first
        /// position whose id, Added or EarliestAdded differs. Because EarliestAdded is included,
        /// dates changed by SetEarliestAddedDateAsync count as a change.
        /// </summary>
        public bool IsTrackListChanged(List<UpdatePlaylistTrack> existingTracklist, List<UpdatePlaylistTrack> tracks)
        {
            if (existingTracklist.Count != tracks.Count)
            {
                return true;
            }

            for (int j = 0; j < existingTracklist.Count; j++)
            {
                var existingTrack = existingTracklist[j];
                var track = tracks[j];
                if (existingTrack.Track.Id != track.Track.Id ||
                    existingTrack.Added != track.Added ||
                    existingTrack.EarliestAdded != track.EarliestAdded)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the newest Added date above both DateTime.MinValue and the SQL minimum. It
        /// returns null when no date qualifies, including for an empty list.
        /// </summary>
        public DateTime? CalculateTrackLatestAdded(List<UpdatePlaylistTrack> tracks)
        {
            DateTime? latestAdded = null;
            var trackAddedDates = tracks
                .Where(t => t.Added != null && t.Added > DateTime.MinValue && t.Added > SqlDateTime.MinValue.Value)
                .Select(t => t.Added)
                .ToList();

            if (trackAddedDates.Any())
            {
                latestAdded = trackAddedDates.Max();
            }

            return latestAdded;
        }

        /// <summary>
        /// The caller's index is stored as PlaylistIndex. Added comes from the item's added_at.
        /// </summary>
        public UpdatePlaylistTrack BuildSpotifyPlaylistTrack(PlaylistTrackItem t, int index)
        {
            return new UpdatePlaylistTrack
            {
                Track = BuildSpotifyPlaylistTrack(t.track),
                PlaylistIndex = index,
                Added = t.added_at
            };
        }

        /// <summary>
        /// Duration is duration_ms divided by 1000, converting milliseconds to seconds. Artists and
        /// album are copied into new objects.
        /// </summary>
        public GeneralSpotifyTrack BuildSpotifyPlaylistTrack(Track t)
        {
            return new GeneralSpotifyTrack
            {
                Id = t.id,
                Name = t.name,
                Duration = t.duration_ms / 1000,
                Artists = t.artists.Select(a => new UpdatePlaylistArtist { Name = a.name, Id = a.id }).ToList(),
                Isrc = t.external_ids.isrc,
                Popularity = t.popularity,
                AlbumIndex = t.track_number,
                Album = new UpdatePlaylistAlbum { Id = t.album.id, Name = t.album.name, AlbumType = t.album.album_type }
            };
        }

        /// <summary>
        /// Delegates using the playlist's User and Name.
        /// </summary>
        public bool ShouldCheckForPersonalizedPlaylist(SpotifyPlaylist playlist)
        {
            return ShouldCheckForPersonalizedPlaylist(playlist.User, playlist.Name);
        }

        /// <summary>
        /// Only playlists owned by the "spotify" user (case-insensitive) can return true. Names
        /// starting "This is:", "This is " or "Inspired by ", or ending " Radio", return false. A
        /// null user gives false. A null name with that user gives true.
        /// </summary>
        public bool ShouldCheckForPersonalizedPlaylist(string user, string playlistName)
        {
            if (user != null && user.Equals("spotify", StringComparison.InvariantCultureIgnoreCase))
            {
                if (playlistName != null && (playlistName.StartsWith("This is:", StringComparison.InvariantCultureIgnoreCase) ||
                    playlistName.StartsWith("This is ", StringComparison.InvariantCultureIgnoreCase) ||
                    playlistName.StartsWith("Inspired by ", StringComparison.InvariantCultureIgnoreCase) ||
                    playlistName.EndsWith(" Radio", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return false;
                }

                return true;
            }

            return false;
        }
    }
}
