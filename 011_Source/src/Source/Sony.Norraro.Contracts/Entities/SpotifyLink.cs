/*
 * Represents one Spotify resource as both an open.spotify.com web URL and a spotify: URI,
 * converting whichever form it is given into the other. Static factories build links from user
 * names or from track, album, artist or playlist IDs, and accept either full links or bare IDs.
 * The Extract and Is methods then read the kind and ID back out of Uri using string or regex
 * matching. Equality compares Uri values while ignoring case, surrounding spaces and URL encoding,
 * and the == operator routes through it.
 */
using Sony.Norraro.Contracts.SpotifyIntegration;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class SpotifyLink : IEquatable<SpotifyLink>
    {
        public SpotifyLink(string link, bool urlDecode = false, bool sendMetrics = false)
        {
            if (urlDecode)
            {
                link = WebUtility.UrlDecode(link);
            }

            Url = GetSpotifyHttpUrl(link);
            Uri = GetSpotifyUri(link);
        }

        /// <summary>
        /// Full links pass through unchanged; a bare name is lowercased and prefixed, so "Bob"
        /// becomes "spotify:user:bob". The prefix checks are case-sensitive.
        /// </summary>
        public static SpotifyLink ParseUserLink(string usernameOrLink)
        {
            if (usernameOrLink.StartsWith("http://open.spotify.com/user/") ||
                usernameOrLink.StartsWith("https://open.spotify.com/user/") ||
                usernameOrLink.StartsWith("spotify:user:"))
            {
                return new SpotifyLink(usernameOrLink);
            }
            else
            {
                return new SpotifyLink(String.Format("spotify:user:{0}", usernameOrLink.ToLowerInvariant()));
            }
        }

        /// <summary>
        /// A bare ID is trimmed and prefixed, so " abc " becomes "spotify:track:abc"; unlike
        /// ParseUserLink, the ID is not lowercased.
        /// </summary>
        public static SpotifyLink FromTrackId(string trackId)
        {
            if(trackId.StartsWith("http://open.spotify.com/track/")||
                trackId.StartsWith("https://open.spotify.com/track/")||
                trackId.StartsWith("spotify:track:"))
            {
                return new SpotifyLink(trackId);
            }
            else
            {
                return new SpotifyLink(String.Format("spotify:track:{0}", trackId.Trim()));
            }
        }

        /// <summary>
        /// Follows the same rule as FromTrackId, for album links and IDs.
        /// </summary>
        public static SpotifyLink FromAlbumId(string albumId)
        {
            if (albumId.StartsWith("http://open.spotify.com/album/") ||
                albumId.StartsWith("https://open.spotify.com/album/") ||
                albumId.StartsWith("spotify:album:"))
            {
                return new SpotifyLink(albumId);
            }
            else
            {
                return new SpotifyLink(String.Format("spotify:album:{0}", albumId.Trim()));
            }
        }

        /// <summary>
        /// Follows the same rule as FromTrackId, for artist links and IDs.
        /// </summary>
        public static SpotifyLink FromArtistId(string artistId)
        {
            if (artistId.StartsWith("http://open.spotify.com/artist/") ||
                artistId.StartsWith("https://open.spotify.com/artist/") ||
                artistId.StartsWith("spotify:artist:"))
            {
                return new SpotifyLink(artistId);
            }
            else
            {
                return new SpotifyLink(String.Format("spotify:artist:{0}", artistId.Trim()));
            }
        }

        /// <summary>
        /// A null or blank ID throws ArgumentException. Anything else is trimmed and prefixed with
        /// spotify:playlist:, with no check for an already full link.
        /// </summary>
        public static SpotifyLink FromPlaylistId(string playlistId)
        {
            if (String.IsNullOrWhiteSpace(playlistId))
                throw new ArgumentException("Must specify PlaylistId");

            return new SpotifyLink("spotify:playlist:" + playlistId.Trim());
        }

        public string Url { get; set; }
        public string Uri { get; set; }

        public string GetSpotifyHttpUrl(string spotifyUri)
        {
            if (spotifyUri.Contains("http://open.spotify.com") || spotifyUri.Contains("https://open.spotify.com"))
            {
                return spotifyUri;
            }
            return String.Format("https://open.spotify.com/{0}", spotifyUri.Replace("spotify:", "").Replace(':', '/'));
        }
        public string GetSpotifyUri(string spotifyUri)
        {
            if (!spotifyUri.Contains("http://open.spotify.com") && !spotifyUri.Contains("https://open.spotify.com"))
            {
                return spotifyUri;
            }
            return String.Format("spotify:{0}", spotifyUri.Replace("http://open.spotify.com/", string.Empty).Replace("https://open.spotify.com/", string.Empty).Replace("/", ":"));
        }

        [Obsolete]
        public string ExtractSpotifyPlaylistUserName()
        {
            // Matches only the user-scoped playlist form; the greedy group takes everything
            // between "spotify:user:" and the last ":playlist".
            Match match = Regex.Match(Uri, "spotify:user:(.*):playlist");
            if (match != null && match.Groups.Count > 1)
                return match.Groups[1].Value;
            return null;
        }

        public string ExtractSpotifyUserName()
        {
            // Replace removes the prefix and keeps the rest, so "spotify:user:bob:playlist:1"
            // yields "bob:playlist:1"; a URI that is not a user URI gives null.
            if (Uri.StartsWith("spotify:user:"))
                return Uri.Replace("spotify:user:", String.Empty);

            return null;
        }

        public string ExtractTrackID()
        {
            // The unanchored pattern matches anywhere in Uri and captures up to the end, so
            // "spotify:track:abc" gives "abc"; the artist and album extractors below work the same
            // way.
            Match match = Regex.Match(Uri, "spotify:track:(.*)");
            if (match != null && match.Groups.Count > 1)
                return match.Groups[1].Value;
            return null;
        }

        public string ExtractArtistID()
        {
            Match match = Regex.Match(Uri, "spotify:artist:(.*)");
            if (match != null && match.Groups.Count > 1)
                return match.Groups[1].Value;
            return null;
        }

        public string ExtractAlbumID()
        {
            Match match = Regex.Match(Uri, "spotify:album:(.*)");
            if (match != null && match.Groups.Count > 1)
                return match.Groups[1].Value;
            return null;
        }
        
        public string ExtractPlaylistID()
        {
            // Tries the user-scoped form first and returns its second group, so
            // "spotify:user:bob:playlist:123" gives "123". It then tries the spotify:playlist:
            // form, and returns null if neither matches.
            Match match = Regex.Match(Uri, "spotify:user:(.*):playlist:(.*)");
            if (match != null && match.Groups.Count > 1)
                return match.Groups[2].Value;
                
            match = Regex.Match(Uri, "spotify:playlist:(.*)");
            if (match != null && match.Groups.Count > 1)
                return match.Groups[1].Value;
            
            return null;
        }

        public bool IsPlaylist()
        {
            // True for either playlist form; both patterns are unanchored.
            return Regex.IsMatch(Uri, "spotify:user:(.*):playlist") || Regex.IsMatch(Uri, "spotify:playlist:(.*)");
        }

        public bool IsArtist()
        {
            // This prefix check and the ones below are case-sensitive and look only at Uri.
            return Uri.StartsWith("spotify:artist:");
        }

        public bool IsAlbum()
        {
            return Uri.StartsWith("spotify:album:");
        }

        public bool IsTrack()
        {
            return Uri.StartsWith("spotify:track:");
        }

        public override int GetHashCode()
        {
            return Uri.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            return Equals(obj as SpotifyLink);
        }

        public bool Equals(SpotifyLink other)
        {
            if (other == null)
                return false;

            // A null or blank Uri on either side makes the links unequal, even when both Uris are
            // blank.
            if (String.IsNullOrWhiteSpace(Uri) || String.IsNullOrWhiteSpace(other.Uri))
                return false;

            var thisUri = Uri.Trim().ToLowerInvariant();
            var thatUri = other.Uri.Trim().ToLowerInvariant();

            // Compares the raw and decoded forms in all four pairings, so "spotify:user:Bob%20X"
            // equals "spotify:user:bob x" once both are lowercased and decoded.
            var thisUriDecoded = WebUtility.UrlDecode(thisUri);
            var thatUriDecoded = WebUtility.UrlDecode(thatUri);

            return thisUri == thatUri || thisUri == thatUriDecoded || thisUriDecoded == thatUri || thisUriDecoded == thatUriDecoded;
        }

        public static bool operator ==(SpotifyLink a, SpotifyLink b)
        {
            // The reference check comes first, so null == null is true before the null guards
            // below run.
            if (ReferenceEquals(a, b))
                return true;

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(SpotifyLink a, SpotifyLink b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Uri;
        }
    }
}
