/*
 * Derives genre scores for editorial playlists from the artists on their Spotify tracks. Playlists
 * are grouped by the playlist ID taken from their Spotify link, and each group's tracks are
 * fetched once. The tracks' artists become a list holding each name with its best position. For
 * every playlist in the group, tags for the leading artists are requested under that playlist's
 * application, weighted into genre scores, and saved as the playlist's content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.PlaylistGeneration;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class SetEditorialPlaylistGenres : IScheduledTask
    {
        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly PlaylistGenerationManager _playlistGenerationManager;
        private readonly Logger _logger;

        public SetEditorialPlaylistGenres(EditorialPlaylistManager editorialPlaylistManager,
            SpotifyPlaylistManager spotifyPlaylistManager, PlaylistGenerationManager playlistGenerationManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _playlistGenerationManager = playlistGenerationManager;
            _logger = LogManager.GetLogger("IndexEditorialPlaylists");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var playlists = await _editorialPlaylistManager.GetEditorialPlaylistsAsync(null, false, true);

            // some of our editorial playlists have the same spotify playlist link, so we 
            // only process them once and save the results to all playlists
            var playlistGroups = playlists.GroupBy(p => p.SpotifyLink.ExtractPlaylistID()).ToList();

            var totalCount = playlistGroups.Count;

            await playlistGroups.ItemIndex().ForEachAsync(2, async playlistGroup =>
            {
                var index = playlistGroup.Index;

                _logger.Info("Getting playlist {0} of {1}", index, totalCount);

                var spotifyPlaylistId = playlistGroup.Item.Key;
                var tracks = await _spotifyPlaylistManager.GetTrackListWithDataByIdAsync(spotifyPlaylistId);
                var artistList = GetArtistList(tracks);

                // iterations for all playlists with the same spotify playlist link
                foreach (var editorialPlaylist in playlistGroup.Item)
                {
                    // Only the ID is set on this Application, and tags are requested per playlist.
                    // Playlists that share a link but belong to different applications can
                    // therefore receive different genres.
                    var app = new Contracts.Entities.Application {ID = editorialPlaylist.ApplicationID};

                    List<GenreMatch> genreMatches = null;
                    // With no artists, genreMatches stays null and the playlist's stored content
                    // is left as it was. If artists exist but none pass the Match filter, an empty
                    // list is computed and saved.
                    if (artistList.Any())
                    {
                        genreMatches = await GetReweightedTagsAsync(app,
                        artistList.Where(a => a.Match < 2d).Select(a => a.Artist.Name).ToList());
                    }

                    if (genreMatches != null)
                    {
                        await _editorialPlaylistManager.SetEditorialPlaylistContentAsync(editorialPlaylist, genreMatches);
                    }
                }

                _logger.Info("Done with playlist {0} of {1}", index, totalCount);
            });

            return null;
        }

        private async Task<List<GenreMatch>> GetReweightedTagsAsync(Contracts.Entities.Application app, List<string> artists)
        {
            var artistItems = artists.Distinct().Select(a => new Artist(a)).ToList();

            var artistTags = await _playlistGenerationManager.GetArtistTagsAsync(app, artistItems);

            // Each genre's score is its summed positive weight divided by the number of artist
            // names passed in, including names that have no tags. For example, with 4 names, two
            // of which carry rock at 0.5 and 0.3, rock scores 0.8 / 4 = 0.2. An empty name list
            // yields no genres, so the division never runs with a zero count.
            var genres = artists
                .Where(a => artistTags.ContainsKey(a))
                .SelectMany(a => artistTags[a])
                .Where(g => g.Weight > 0)
                .GroupBy(g => g.Item.Name)
                .Select(g => new GenreMatch(g.Key, g.Sum(r => r.Weight) / artists.Count))
                .Where(g => g.Score > 0);

            return genres.ToList();
        }

        private static List<SimilarArtistMatch> GetArtistList(IEnumerable<TracklistItem> trackItems)
        {
            // Each artist name maps to a SimilarArtistMatch whose Match is its smallest position
            // index across all tracks plus one. A caller filtering on Match < 2 therefore keeps
            // only names whose smallest index is below 1.
            return trackItems.Where(t => t.Artists != null && t.Artists.Any())
                .SelectMany(t => t.Artists.ItemIndex())
                .Where(t => t?.Item != null)
                .GroupBy(g => g.Item.Name)
                .Select(a => new SimilarArtistMatch(new Artist(a.Key), a.Min(ai => ai.Index) + 1))
                .ToList();
        }
    }
}
