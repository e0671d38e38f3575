/*
 * Reuses the ImportArtistFollowersTask pipeline and changes only which artists it covers: those
 * returned by GetArtistIdsWithMinimumFollowerCountAsync with 1000, passing the task name to the
 * base constructor.
 */
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Spotify.Artists;
using Sony.Norraro.SpotifyWebAPI;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ImportPopularArtistFollowersTask : ImportArtistFollowersTask
    {
        public ImportPopularArtistFollowersTask(SpotifyWebApi spotifyWebApi, ErrorLoggingManager errorLoggingManager, BuzzArtistManager buzzArtistManager, SpotifyArtistManager spotifyArtistManager) : base(spotifyWebApi, errorLoggingManager, buzzArtistManager, spotifyArtistManager, "ImportPopularArtistFollowersTask")
        {
        }

        /// <summary>
        /// Overrides the base's artist selection, with 1000 as the minimum follower count passed to
        /// SpotifyArtistManager.
        /// </summary>
        protected override async Task<List<string>> GetArtistIdsAsync()
        {
            return await SpotifyArtistManager.GetArtistIdsWithMinimumFollowerCountAsync(1000);
        }
    }
}
