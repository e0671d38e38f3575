/*
 * Holds per-storefront stream tallies: long counters for the total and for each source, container
 * and container subtype, plus sets of user identifiers for similar groupings and a per-playlist
 * map. AppleMusicStreamAnalysis ties the three parts together and creates each one in its
 * constructor, so a caller can increment counters and add identifiers straight away. Counters
 * start at zero and nothing here updates them, so the filling code must keep the counts and sets
 * in step itself.
 */
using System.Collections.Generic;

namespace Sony.Norraro.AppleMusic.Streams
{
    public class AppleMusicStreamAnalysis
    {
        // Constructor
        public AppleMusicStreamAnalysis()
        {
            StorefrontSummary = new AppleMusicStorefrontAnalysis();
            // Keyed by string with the default ordinal, case-sensitive comparison, so keys that
            // differ only in case become separate entries.
            Playlist = new Dictionary<string, AppleMusicPlaylistAnalysis>();
            UniqueUsers = new AppleMusicAnalyticsUniqueUsers();
        }
        // Properties
        public string Storefront { get; set; }
        public AppleMusicStorefrontAnalysis StorefrontSummary { get; set; }
        public AppleMusicAnalyticsUniqueUsers UniqueUsers { get; set; }
        public Dictionary<string, AppleMusicPlaylistAnalysis> Playlist { get; set; }
    }

    public class AppleMusicStorefrontAnalysis
    {
        /// <summary>
        /// The class has no constructor, so every counter is 0 until the caller increments it.
        /// </summary>
        public long TotalStreams { get; set; }

        public long SourceSearchStreams { get; set; }
        public long SourceOtherStreams { get; set; }
        public long SourceDiscoveryStreams { get; set; }
        public long SourceMusicKitStreams { get; set; }
        public long SourceLibraryStreams { get; set; }

        public long ContainerPlaylistStreams { get; set; }
        public long ContainerRadioStreams { get; set; }
        public long ContainerAlbumStreams { get; set; }
        public long ContainerNoneStreams { get; set; }

        public long ContainerSubTypeNonApplicable { get; set; }
        public long ContainerSubTypePrivateUserPlaylist { get; set; }
        public long ContainerSubTypeEditorialPlaylist { get; set; }
        public long ContainerSubTypeArtistPlaylist { get; set; }
        public long ContainerSubTypeCuratorPlaylist { get; set; }
        public long ContainerSubTypeSeeded { get; set; }
        public long ContainerSubTypeFormatStation { get; set; }
        public long ContainerSubTypeEditorialStation { get; set; }
        public long ContainerSubTypePersonalMixPlaylist { get; set; }
    }

    public class AppleMusicAnalyticsUniqueUsers
    {
        public AppleMusicAnalyticsUniqueUsers()
        {
            // A HashSet ignores repeat adds, so Count on each set gives distinct identifiers; for
            // example, adding "a", "b", "a" leaves Count at 2.
            AllUsers = new HashSet<string>();

            SourceSearchUsers = new HashSet<string>();
            SourceOtherUsers = new HashSet<string>();
            SourceDiscoveryUsers = new HashSet<string>();
            SourceLibraryUsers = new HashSet<string>();
            SourceMusicKitUsers = new HashSet<string>();

            ContainerPlaylistUsers = new HashSet<string>();
            ContainerRadioUsers = new HashSet<string>();
            ContainerAlbumUsers = new HashSet<string>();
            ContainerNoneUsers = new HashSet<string>();
            ContainerOtherPlaylistsUsers = new HashSet<string>();
        }
        // Total unique users
        public HashSet<string> AllUsers { get; set; }

        public HashSet<string> SourceSearchUsers { get; set; }
        public HashSet<string> SourceOtherUsers { get; set; }
        public HashSet<string> SourceDiscoveryUsers { get; set; }
        public HashSet<string> SourceMusicKitUsers { get; set; }
        public HashSet<string> SourceLibraryUsers { get; set; }

        public HashSet<string> ContainerPlaylistUsers { get; set; }
        public HashSet<string> ContainerOtherPlaylistsUsers { get; set; }
        public HashSet<string> ContainerRadioUsers { get; set; }
        public HashSet<string> ContainerAlbumUsers { get; set; }
        public HashSet<string> ContainerNoneUsers { get; set; }
    }

    /// <summary>
    /// TotalStreams counts every stream, while Users keeps each identifier only once, so three
    /// streams by one user give 3 and 1.
    /// </summary>
    public class AppleMusicPlaylistAnalysis
    {
        public AppleMusicPlaylistAnalysis()
        {
            Users = new HashSet<string>();
        }
        public long TotalStreams { get; set; }
        public HashSet<string> Users { get; set; }
    }
}
