/*
 * Serves the Spotify artist lookup. The route reads the artist id from the request and finds the
 * matching Buzz artist by that Spotify id. It returns the artist's id, name and follower count as
 * JSON, or 404 when no Buzz artist matches.
 */
using Nancy;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.Buzz;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyArtistModule : BaseModule
    {
        public SpotifyArtistModule(IApplicationInstanceManager applicationInstanceManager, BuzzArtistManager buzzArtistManager)
            : base(applicationInstanceManager)
        {
            Get["GetSpotifyArtistInfo", "/SpotifyArtist/", true] = async (parameters, cx) =>
            {
                var artistId = Request.GetRequiredArtistId();
                var buzzUser = buzzArtistManager.GetBuzzArtistBySpotifyId(artistId);
                // Only artists known to the Buzz artist manager can be returned, and no other
                // source is consulted.
                if (buzzUser == null) return HttpStatusCode.NotFound;
                var viewModel = new SpotifyArtistViewModel
                {
                    ArtistId = artistId,
                    ArtistName = buzzUser.ArtistName,
                    Followers = buzzUser.Followers,
                };
                return Response.AsJson(viewModel);   
            };
        }
    }
    
    public class SpotifyArtistViewModel
    {
        public string ArtistId { get; set; }
        public string ArtistName { get; set; }
        /// <summary>
        /// Copied straight from the Buzz artist, so it stays null when that record has no follower
        /// count.
        /// </summary>
        public int? Followers { get; set; }
    }
}
