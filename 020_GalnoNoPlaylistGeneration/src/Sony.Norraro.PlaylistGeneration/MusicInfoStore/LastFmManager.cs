/*
 * Wraps LastFmApi and turns its replies into the program's Artist, Track, Tag, SimilarArtistMatch
 * and RankedItem entities. Every public method runs its work inside a catch-all block that logs
 * the error and returns null or an empty list, so a failed or empty reply never reaches the caller
 * as an exception. Logging goes either to the injected ErrorLoggingManager or to
 * ErrorLoggingManager.Instance, depending on the method. The synchronous methods block on the
 * task's Result instead of awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility.Extensions;
using Tag = Sony.Norraro.Contracts.Entities.Tag;
using Track = Sony.Norraro.Contracts.Entities.Track;
using Artist = Sony.Norraro.Contracts.Entities.Artist;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore
{
    public class LastFmManager
    {
        private readonly ErrorLoggingManager _errorLoggingManager;

        /// <summary>
        /// Built in the constructor over a fresh HttpClient that belongs to this manager.
        /// </summary>
        private readonly LastFmApi _lastFmApi;

        public LastFmManager(string lastFmApiKey, string lastFmSecretKey, ErrorLoggingManager errorLoggingManager)
        {
            _errorLoggingManager = errorLoggingManager;
            _lastFmApi = new LastFmApi(lastFmApiKey, lastFmSecretKey, new HttpClient());
        }

        /// <summary>
        /// Tries a direct lookup with autocorrect first and falls back to a search only when that
        /// returns null, either from an error or because the reply has no Artist; null comes back
        /// if both fail.
        /// </summary>
        public async Task<Artist> GetArtistAsync(string artistName)
        {
            var lastFmArtist = await TryGetLastFmArtistAsync(artistName);
            return lastFmArtist ?? await TrySearchLastFmArtistAsync(artistName);
        }

        /// <summary>
        /// Takes the first search match only; counts are set to 0 on this path, and ImageUrl comes
        /// from the image whose Size is "medium", or null if none matches.
        /// </summary>
        private async Task<Artist> TrySearchLastFmArtistAsync(string artistName)
        {
            try
            {
                var response = await _lastFmApi.SearchArtistAsync(artistName);
                if (response?.Results?.ArtistMatches?.Artist != null &&
                    response.Results.ArtistMatches.Artist.Any())
                {
                    var artist = response.Results.ArtistMatches.Artist.FirstOrDefault();
                    if (artist != null)
                    {
                        // A null image list throws here, and the catch below turns that into a
                        // null result.
                        var image = artist.Image.FirstOrDefault(i => i.Size == "medium");

                        return new Artist(artist.Name)
                        {
                            Listeners = 0,
                            PlayCount = 0,
                            ImageUrl = image?.Url,
                        };
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLoggingManager.Instance.LogError(e);
            }

            return null;
        }

        /// <summary>
        /// Asks for autocorrected artist info; missing stats fall back to 0 through the
        /// null-conditional chain.
        /// </summary>
        private async Task<Artist> TryGetLastFmArtistAsync(string artistName)
        {
            try
            {
                var response = await _lastFmApi.GetArtistAsync(artistName, true);
                if (response?.Artist != null)
                {
                    var image = response.Artist.Image.FirstOrDefault(i => i.Size == "medium");
                    return new Artist(response.Artist.Name)
                    {
                        Listeners = response?.Artist?.Stats?.Listeners ?? 0,
                        PlayCount = response?.Artist?.Stats?.Playcount ?? 0,
                        ImageUrl = image?.Url,
                    };
                }
            }
            catch (Exception e)
            {
                ErrorLoggingManager.Instance.LogError(
                    $"Error when fetching artists from last.fm: {e}");
            }

            return null;
        }

        /// <summary>
        /// The match value is scaled to an integer percentage with truncation, e.g. 0.876 gives
        /// (int)87.6 = 87. A reply without SimilarArtists throws inside the try, so the caller gets
        /// an empty list.
        /// </summary>
        public async Task<List<SimilarArtistMatch>> GetSimilarArtistsAsync(string artistName)
        {
            var similarArtists = new List<SimilarArtistMatch>();
            try
            {
                var response = await _lastFmApi.GetSimilarArtistsAsync(artistName);
                similarArtists = (from a in response.SimilarArtists.Artist
                                  select new SimilarArtistMatch(new Artist(a.Name), (int)(a.Match * 100)))
                                  .ToList();
            }
            catch (Exception e)
            {
                var message = $"Error when fetching similar artists to {artistName} from last.fm";
                ErrorLoggingManager.Instance.LogError(new Exception(message, e));
            }

            return similarArtists;
        }

        /// <summary>
        /// Scores come from position, not from the service. Here max is the artist count and perc
        /// is max/100; each artist gets perc * max before max is decremented. With 50 artists perc
        /// is 0.5, so the scores run 25, 24.5, … down to 0.5. With 100 artists they run 100, 99, …
        /// down to 1.
        /// </summary>
        public List<SimilarArtistMatch> GetSimilarArtistsByGenre(string genreName)
        {
            var similarArtists = new List<SimilarArtistMatch>();
            try
            {
                // Blocks on the async call, because this method is synchronous.
                var response = _lastFmApi.GetTopArtistsForTagAsync(genreName).Result;
                if (response?.TopArtists?.Artist != null &&
                response.TopArtists.Artist.Any())
                {
                    var max = response.TopArtists.Artist.Count();
                    var perc = max / 100d;
                    foreach (var artist in response.TopArtists.Artist)
                    {
                        similarArtists.Add(
                            new SimilarArtistMatch(
                                new Artist(artist.Name),
                                perc * max--));
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLoggingManager.Instance.LogError(e);
            }

            return similarArtists;
        }

        /// <summary>
        /// Each tag's Count becomes its Score. A reply without Toptags throws inside the try and
        /// yields an empty list; the Artist overload below checks for null instead.
        /// </summary>
        public async Task<List<Tag>> GetTagsAsync(Track track)
        {
            try
            {
                var response = await this._lastFmApi.GetTrackTopTagsAsync(track.ArtistName, track.Name);
                var genres = response.Toptags.Tag.Select(t => new Tag { Name = t.Name, Score = t.Count }).ToList();
                return genres;
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError($"Error when fetching genres from last.fm: {e}");
            }

            return new List<Tag>();
        }

        public async Task<List<Tag>> GetTagsAsync(Artist artist)
        {
            var tags = new List<Tag>();
            try
            {
                var response = await this._lastFmApi.GetArtistTopTagsAsync(artist.Name);
                // A missing tag list returns the empty list without logging, unlike the exception
                // path.
                if (response?.Toptags?.Tag == null)
                {
                    return tags;
                }

                var genres = response.Toptags.Tag.Select(t => new Tag { Name = t.Name, Score = t.Count }).ToList();
                return genres;
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError($"Error when fetching genres from last.fm: {e}");
            }

            return tags;
        }


        /// <summary>
        /// Requests up to 1000 tracks for the tag. Each track's rank is the index that ItemIndex
        /// pairs with it, so ranks follow reply order, and MBID is copied onto the Track.
        /// </summary>
        public List<RankedItem<Track>> GetTopTracksForTag(string tag)
        {
            try
            {
                var response = _lastFmApi.GetTopTracksForTagAsync(tag, limit: 1000).Result;
                if (response?.Tracks?.Track != null &&
                response.Tracks.Track.Any())
                {
                    return response.Tracks.Track.ItemIndex().Select(t => new RankedItem<Track>(
                        new Track(t.Item.Artist.Name, t.Item.Name)
                        {
                            MBID = t.Item.Mbid
                        },
                        t.Index)).ToList();
                }
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError(
                    $"Error when fetching top tracks for tag from last.fm: {e}");
            }

            return new List<RankedItem<Track>>();
        }

        /// <summary>
        /// Returns only the tag names, in reply order; any failure yields an empty list.
        /// </summary>
        public async Task<List<string>> GetTopTagsForTrackAsync(string artistName, string trackName)
        {
            try
            {
                var response = await this._lastFmApi.GetTrackTopTagsAsync(artistName, trackName);
                var tags = response.Toptags.Tag.Select(t => t.Name).ToList();
                return tags;
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError(
                    $"Error when fetching top tags for track from last.fm: {e}");
            }

            return new List<string>();
        }

        /// <summary>
        /// Maps similar tags to Tag entities, using Count as Score; an empty or missing list yields
        /// an empty result.
        /// </summary>
        public List<Tag> GetRelatedTags(string tag)
        {
            try
            {
                var response = _lastFmApi.GetSimilarTagsAsync(tag).Result;
                if (response?.SimilarTags?.Tag != null &&
                    response.SimilarTags.Tag.Any())
                {
                    return response
                        .SimilarTags.Tag.Select(t => new Tag
                        {
                            Name = t.Name,
                            Score = t.Count
                        }).ToList();
                }
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError(
                    $"Error when fetching related tags to tag from last.fm: {e}");
            }

            return new List<Tag>();
        }

        /// <summary>
        /// Returns artist names in reply order, trimmed by the optional limit passed through to the
        /// request.
        /// </summary>
        public async Task<List<string>> GetChartTopArtistsAsync(int? limit = null)
        {
            try
            {
                var response = await _lastFmApi.GetChartTopArtistsAsync(limit);
                if (response?.Artists != null &&
                    response.Artists.Artist.Any())
                {
                    return response
                        .Artists.Artist.Select(a => a.Name)
                        .ToList();
                }
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError(
                    $"Error when fetching related tags to tag from last.fm: {e}");
            }

            return new List<string>();
        }

        /// <summary>
        /// The country and optional limit are passed through unchanged; names come back in reply
        /// order, or an empty list on failure or no match.
        /// </summary>
        public async Task<List<string>> GetGeoTopArtistAsync(string country, int? limit = null)
        {
            try
            {
                var response = await _lastFmApi.GetGeoTopArtistsAsync(country, limit);
                if (response?.TopArtists != null &&
                    response.TopArtists.Artist.Any())
                {
                    return response
                        .TopArtists.Artist.Select(a => a.Name)
                        .ToList();
                }
            }
            catch (Exception e)
            {
                _errorLoggingManager.LogError(
                    $"Error when fetching related tags to tag from last.fm: {e}");
            }

            return new List<string>();
        }
    }
}
