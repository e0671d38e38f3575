/*
 * Builds the AutoMapper configuration that maps Spotify tracklist items onto the tracklist view
 * model.
 */
using AutoMapper;
using Sony.Norraro.AdminAPI.Modules.SpotifySpecific;
using Sony.Norraro.Playlists.Spotify.Model;

namespace Sony.Norraro.AdminAPI.Helpers
{
    public static class MapperConfigFactory
    {
        public static MapperConfiguration CreateMapperConfiguration()
        {
            // A null TrackId stays null, and id abc becomes spotify:track:abc.
            return new MapperConfiguration(c => c.CreateMap<TracklistItem, SpotifyPlaylistTracklistModule.TracklistViewModel>()
                .ForMember(v => v.TrackUri, o => o.MapFrom(t => t.TrackId == null ? null : "spotify:track:" + t.TrackId)));
        }
    }
}
