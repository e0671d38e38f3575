/*
 * Reads playlist and artist identifiers from the query string. Each value may be given either as a
 * raw id or as a Spotify URI, which is parsed with SpotifyLink. The single-value helpers prefer
 * the id parameter and fall back to the URI one. The list helpers merge comma-separated values
 * from both parameters, ids first. A missing or unusable value raises NancyStatusException with
 * BadRequest, which callers rely on instead of checking the result.
 */
using Nancy;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.AdminAPI.Config;

namespace Sony.Norraro.AdminAPI.Utility
{
    /// <summary>
    /// Utility methods abstracting parameter retrieval
    /// </summary>
    /// <seealso cref="Nancy.Request" />
    public static class RequestParameterExtensions
    {

        /// <summary>
        /// For example, playlistId=a,b plus playlistUri=u gives [a, b, id-of-u]. A URI that is not
        /// a playlist is dropped silently, and the method throws only when nothing at all was
        /// collected.
        /// </summary>
        public static List<string> GetRequiredPlaylistIds(this Request request)
        {
            var list = new List<string>();
            string bundledIds = request.Query.playlistId;
            if (!string.IsNullOrWhiteSpace(bundledIds))
            {
                // Split keeps empty pieces, so "a,,b" yields "a", "", "b", and the empty string is
                // added as an id.
                var singleIds = bundledIds.Split(',');
                list.AddRange(singleIds);
            }
            string bundledUris = request.Query.playlistUri;
            if (!string.IsNullOrWhiteSpace(bundledUris))
            {
                var singleUris = bundledUris.Split(',');
                // The IsPlaylist filter is what lets artist or other links pass through without
                // error here.
                var singlePlaylistIds = singleUris.Select(p => new SpotifyLink(p, false)).Where(p => p.IsPlaylist()).Select(p => p.ExtractPlaylistID());
                list.AddRange(singlePlaylistIds);
            }
            if (!list.Any())
                throw new NancyStatusException(HttpStatusCode.BadRequest, "No playlist id or uri specified");

            return list;
        }

        /// <summary>
        /// Gets a single playlist identifier required from a request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>the usable playlist id</returns>
        /// <exception cref="NancyStatusException"></exception>
        public static string GetRequiredPlaylistId(this Request request)
        {
            //could be a playlist id
            string playlistId = request.Query.playlistId;
            // When both parameters are present, the id wins and playlistUri is never read.
            if (!string.IsNullOrWhiteSpace(playlistId))
            {
                return playlistId;
            }
            //or a uri
            string playlistUri = request.Query.playlistUri;
            if (string.IsNullOrWhiteSpace(playlistUri))
                throw new NancyStatusException(HttpStatusCode.BadRequest, "No playlist id or uri specified");

            var spotifyUri = new SpotifyLink(playlistUri, false);
            // A URI that parses but is not a playlist gets its own 400 message, distinct from the
            // missing-parameter one.
            if (!spotifyUri.IsPlaylist())
                throw new NancyStatusException(HttpStatusCode.BadRequest, "Specified url is not a playlist");

            return spotifyUri.ExtractPlaylistID();
        }

        /// <summary>
        /// Follows the same id-then-URI order as GetRequiredPlaylistId, checking the URI with
        /// IsArtist instead.
        /// </summary>
        public static string GetRequiredArtistId(this Request request)
        {
            //could be an artist id
            string artistId = request.Query.artistId;
            if (!string.IsNullOrWhiteSpace(artistId))
            {
                return artistId;
            }
            //or a uri
            string artistUri = request.Query.artistUri;
            if (string.IsNullOrWhiteSpace(artistUri))
                throw new NancyStatusException(HttpStatusCode.BadRequest, "No artist id or uri specified");

            var spotifyUri = new SpotifyLink(artistUri, false);
            if (!spotifyUri.IsArtist())
                throw new NancyStatusException(HttpStatusCode.BadRequest, "Specified url is not a artist uri");

            return spotifyUri.ExtractArtistID();
        }

        /// <summary>
        /// Unlike GetRequiredPlaylistIds, URIs here are not filtered with IsPlaylist, so every
        /// piece is passed to ExtractPlaylistID. With throwIfMissing false, an empty list is
        /// returned instead of raising.
        /// </summary>
        public static List<string> GetMultiplePlaylistIds(this Request request, bool throwIfMissing = true)
        {
            var list = new List<string>();
            string bundledIds = request.Query.playlistId;
            if (!string.IsNullOrWhiteSpace(bundledIds))
            {
                var singeIds = ((string)bundledIds).Split(',').ToList();
                if (singeIds.Any())
                {
                    list.AddRange(singeIds);
                }
            }

            string bundledUris = request.Query.playlistUri;
            if (!string.IsNullOrWhiteSpace(bundledUris))
            {
                var singleUris = bundledUris.Split(',').Select(p => new SpotifyLink(p, false)).ToList();
                if (singleUris.Any())
                {
                    list.AddRange(singleUris.Select(p => p.ExtractPlaylistID()));
                }
            }


            // Both conditions must hold to throw, so an empty result is only an error when the
            // caller asked for it.
            if (!list.Any() && throwIfMissing)
                throw new NancyStatusException(HttpStatusCode.BadRequest, "No playlists specified");

            return list;
        }
    }

}
