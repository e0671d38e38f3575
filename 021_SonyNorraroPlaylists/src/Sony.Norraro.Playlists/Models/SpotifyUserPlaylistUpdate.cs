using System;
using System.Collections.Generic;

namespace Sony.Norraro.Playlists.Models
{
	[Serializable]
    public class UpdatePlaylistAlbum
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AlbumType { get; set; }
    }

    [Serializable]
    public class GeneralSpotifyTrack
    {
        public string Id { get; set; }

        //
        // Summary:
        //     Gets the name of the track
        public string Name { get; set; }

        public string Isrc { get; set; }

        public int Popularity { get; set; }

        //
        // Summary:
        //     Gets the duration of the track in ms
        public int Duration { get; set; }

        public int AlbumIndex { get; set; }
        //
        // Summary:
        //     Gets the album that the track appears on
        public UpdatePlaylistAlbum Album { get; set; }

        //
        // Summary:
        //     Gets a list of artists that performed the track
        public List<UpdatePlaylistArtist> Artists { get; set; }
    }
	[Serializable]
    public class UpdatePlaylistArtist
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
	[Serializable]
    public class UpdatePlaylistTrack
    {
        //
        // Summary:
        //     Gets the object of the track in the playlist
        public GeneralSpotifyTrack Track { get; set; }

        //
        // Summary:
        //     Gets the date the track was added
        public DateTime? Added { get; set; }

        public DateTime? EarliestAdded { get; set; }
        //
        // Summary:
        //     Gets the index in the playlist
        public int PlaylistIndex { get; set; }
    }
}
