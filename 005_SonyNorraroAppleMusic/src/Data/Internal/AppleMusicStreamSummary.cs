using System;
using PetaPoco;

namespace Sony.Norraro.AppleMusic.Data.Internal
{
    [TableName("tblAppleMusicStreamSummary")]
    public class AppleMusicStreamSummary
    {
        public DateTime Date { get; set; }

        public string Storefront { get; set; }

        //SUM(streams) as total_streams,
        public long TotalStreams { get; set; }

        //SUM(CASE WHEN daily_listeners is null THEN streams ELSE daily_listeners END) as total_listeners,
        public long TotalListeners { get; set; }

        //SUM(CASE WHEN source = "search" THEN streams ELSE NULL END) as source_search_streams,
        public long SourceSearchStreams { get; set; }

        //SUM(CASE WHEN source = "other" THEN streams ELSE NULL END) as source_other_streams,
        public long SourceOtherStreams { get; set; }

        //SUM(CASE WHEN source = "discovery" THEN streams ELSE NULL END) as source_discovery_streams,
        public long SourceDiscoveryStreams { get; set; }

        //SUM(CASE WHEN source = "library" THEN streams ELSE NULL END) as source_library_streams,
        public long SourceLibraryStreams { get; set; }

        //SUM(CASE WHEN source = "musickit" THEN streams ELSE NULL END) as source_musickit_streams,
        public long SourceMusicKitStreams { get; set; }

        //SUM(CASE WHEN source_container_type = "playlist" THEN streams ELSE NULL END) as container_playlist_streams,
        public long ContainerPlaylistStreams { get; set; }

        //SUM(CASE WHEN source_container_type = "station" THEN streams ELSE NULL END) as container_radio_streams,
        public long ContainerRadioStreams { get; set; }

        //SUM(CASE WHEN source_container_type = "album" THEN streams ELSE NULL END) as container_album_streams,
        public long ContainerAlbumStreams { get; set; }

        //SUM(CASE WHEN source_container_type = "unknown" THEN streams ELSE NULL END) as container_none_streams
        public long ContainerNoneStreams { get; set; }

        public long SourceSearchUsers { get; set; }

        public long SourceOtherUsers { get; set; }

        public long SourceDiscoveryUsers { get; set; }

        public long SourceLibraryUsers { get; set; }

        public int SourceMusicKitUsers { get; set; }

        public long ContainerPlaylistUsers { get; set; }

        public long ContainerRadioUsers { get; set; }

        public long ContainerAlbumUsers { get; set; }

        public long ContainerNoneUsers { get; set; }

        public long ContainerSubTypeArtistPlaylist { get; set; }

        public long ContainerSubTypeCuratorPlaylist { get; set; }

        public long ContainerSubTypeEditorialPlaylist { get; set; }

        public long ContainerSubTypeEditorialStation { get; set; }

        public long ContainerSubTypeFormatStation { get; set; }

        public long ContainerSubTypeNonApplicable { get; set; }

        public long ContainerSubTypePersonalMixPlaylist { get; set; }

        public long ContainerSubTypePrivateUserPlaylist { get; set; }

        public long ContainerSubTypeSeeded { get; set; }

        public int ContainerOtherPlaylistsUsers { get; set; }
    }

    public class AppleMusicMarketPlaylistCategoryStreamSummary
    {
        public DateTime Date { get; set; }

        public string Storefront { get; set; }

        public int? BuzzCategoryId { get; set; }

        // SUM(streams) AS total_streams
        public long TotalStreams { get; set; }

        //SUM(CASE is_norraro_playlist WHEN 1 THEN streams ELSE 0 END) AS local_streams
        public long LocalStreams { get; set; }

        //COUNT(DISTINCT(CASE is_norraro_playlist WHEN 1 THEN daily_listeners ELSE NULL END)) AS local_unique_users
        public long LocalUniqueUsers { get; set; }

        //COUNT(DISTINCT(daily_listeners)) AS total_unique_users
        public long TotalUniqueUsers { get; set; }
    }                         
}
