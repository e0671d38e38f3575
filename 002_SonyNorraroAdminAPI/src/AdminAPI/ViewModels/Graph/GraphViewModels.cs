/*
 * Shapes the JSON for graph and stream summary responses. Each graph view model holds a list of
 * series, each series a list of GraphEntry points tagged with labels such as country, market or
 * category, and most graphs carry a filter stating the date range and the playlist, artist or user
 * they cover. The Spotify and Apple Music summary types hold their own series lists of dated
 * breakdown objects, and the Sony percentage graph keeps three parallel series lists.
 * GraphViewModel and SonyPercentageGraphViewModel create their lists in constructors;
 * SeriesViewModel does not, so Entries stays null until set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sony.Norraro.AdminAPI.ViewModels.Graph
{
    public class FollowersGraphViewModel : GraphViewModel<FollowerSeriesViewModel>
    {
        public FollowersFilter Filter { get; set; }
    }

    public class StreamsGraphViewModel : GraphViewModel<StreamsSeriesViewModel>
    {
        public StreamsFilter Filter { get; set; }
    }

    public class StreamsPercentageGraphViewModel : GraphViewModel<StreamPercentageSeriesViewModel>
    {
        public StreamsFilter Filter { get; set; }
        /// <summary>
        /// Both ratios are doubles set by whoever builds the model; this type does not fix whether
        /// they are fractions or percents.
        /// </summary>
        public double LocalNorraroStreamsPercentageOfAllStreams { get; set; }
        public double TotalNorraroStreamsPercentageOfAllStreams { get; set; }
    }

    public class StreamsPerUserGraphViewModel : GraphViewModel<StreamsPerUserSeriesViewModel>
    {
        public StreamsFilter Filter { get; set; }
        public double TotalStreamsPerUser { get; set; }
    }

    public class BrowseGraphViewModel : GraphViewModel<BrowseSeriesViewModel>
    {
        public BrowseFilter Filter { get; set; }
    }

    /// <summary>
    /// Base for the filtered graphs above; the constructor gives Series an empty list, so callers
    /// can add series without a null check.
    /// </summary>
    public class GraphViewModel<T>
    {
        public GraphViewModel() => Series = new List<T>();

        public List<T> Series { get; set; }
    }

    /// <summary>
    /// Series values are doubles, unlike the int series used for streams, followers and browse.
    /// </summary>
    public class StreamsPerUserSeriesViewModel : SeriesViewModel<double>
    {
        public string CountryCode { get; set; }
        public string MarketName { get; set; }
    }


    public class StreamsFilter
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string PlaylistUri { get; set; }
        public string PlaylistId { get; set; }
    }

    public class BrowseFilter
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string PlaylistUri { get; set; }
        /// <summary>
        /// PlaylistId has an internal setter, so only code in this assembly can assign it, unlike
        /// the PlaylistId of the other filters.
        /// </summary>
        public string PlaylistId { get; internal set; }
    }

    /// <summary>
    /// Only a date range, used by the two stream summary types.
    /// </summary>
    public class DateFilter
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class FollowersFilter
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Json.NET leaves these four properties out when null, so a followers filter shows only
        /// the selectors that were set.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PlaylistUri { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ArtistId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UserUri { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PlaylistId { get; set; }
    }

    /// <summary>
    /// Entries is not created here, so a new series holds null until a list is assigned.
    /// </summary>
    public class SeriesViewModel<T>
    {
        public List<GraphEntry<T>> Entries { get; set; }
    }

    public class FollowerSeriesViewModel : SeriesViewModel<int>
    {
        public string FollowerType { get; set; }
    }

    /// <summary>
    /// Not a GraphViewModel: Series is null until assigned and the filter has no playlist field.
    /// </summary>
    public class SpotifyStreamsDataSummaryViewModel
    {
        public List<SpotifyStreamsDataSummarySeriesViewModel> Series { get; set; }
        public DateFilter Filter { get; set; }
    }

    public class SpotifyStreamsDataSummarySeriesViewModel : SeriesViewModel<SpotifyStreamDataSummaryViewModel>
    {
        public string CountryCode { get; set; }
        public string MarketName { get; set; }
    }
    /// <summary>
    /// Apple Music counterpart of the Spotify summary, with the same DateFilter.
    /// </summary>
    public class AppleMusicStreamsDataSummaryViewModel
    {
        public List<AppleMusicDataSummarySeriesViewModel> Series { get; set; }
        public DateFilter Filter { get; set; }
    }

    public class AppleMusicDataSummarySeriesViewModel : SeriesViewModel<AppleMusicStreamDataSummaryViewModel>
    {
        public string CountryCode { get; set; }
        public string MarketName { get; set; }
    }

    /// <summary>
    /// Counts are ints in device, OS and source groups; nothing here makes a group sum to
    /// TotalStreams.
    /// </summary>
    public class SpotifyStreamDataSummaryViewModel
    {
        public int TotalStreams { get; set; }
        
        public int DeviceDesktopStreams { get; set; }
        public int DeviceTabletStreams { get; set; }
        public int DeviceMobileStreams { get; set; }

        public int OSAndroidStreams { get; set; }
        /// <summary>
        /// Fixes the JSON name as osiOSStreams whatever naming the serializer would otherwise
        /// apply.
        /// </summary>
        [JsonProperty(PropertyName = "osiOSStreams")]
        public int OSiOSStreams { get; set; }
        public int OSWindowsStreams { get; set; }
        public int OSMacOSStreams { get; set; }
        public int OSOtherStreams { get; set; }

        public int SourcePlaylist { get; set; }
        public int SourceSearch { get; set; }
        public int SourceArtist { get; set; }
        public int SourceAlbum { get; set; }
        public int SourceCollection { get; set; }
        public int SourceOther { get; set; }

        public int UniqueUsers { get; set; }
    }
    /// <summary>
    /// All counts are long except ContainerOtherPlaylistsUsers, which is int.
    /// </summary>
    public class AppleMusicStreamDataSummaryViewModel
    {
        public long TotalStreams { get; set; }
        public long TotalListeners { get; set; }
        public long SourceSearchStreams { get; set; }
        public long SourceOtherStreams { get; set; }
        public long SourceDiscoveryStreams { get; set; }
        public long SourceLibraryStreams { get; set; }
        public long ContainerPlaylistStreams { get; set; }
        public long ContainerRadioStreams { get; set; }
        public long ContainerAlbumStreams { get; set; }
        public long ContainerNoneStreams { get; set; }
        public int ContainerOtherPlaylistsUsers { get; set; }
        public long ContainerSubTypeArtistPlaylist { get; set; }
        public long ContainerSubTypeCuratorPlaylist { get; set; }
        public long ContainerSubTypeEditorialPlaylist { get; set; }
        public long ContainerSubTypeEditorialStation { get; set; }
        public long ContainerSubTypeFormatStation { get; set; }
        public long ContainerSubTypeNonApplicable { get; set; }
        public long ContainerSubTypePersonalMixPlaylist { get; set; }
        public long ContainerSubTypePrivateUserPlaylist { get; set; }
        public long ContainerSubTypeSeeded { get; set; }
        
    }

    /// <summary>
    /// Stream counts per country and market as int points.
    /// </summary>
    public class StreamsSeriesViewModel : SeriesViewModel<int>
    {
        public string CountryCode { get; set; }
        public string MarketName { get; set; }
    }

    public class StreamPercentageSeriesViewModel : SeriesViewModel<StreamPercentage>
    {
        public string CountryCode { get; set; }
        public string MarketName { get; set; }
    }

    /// <summary>
    /// The four ratios sit beside the four counts; this type derives neither from the other, so
    /// whoever fills it must set both.
    /// </summary>
    public class StreamPercentage
    {
        public double LocalListStreamsOfTotalStreams { get; set; }
        public double TotalListStreamsOfTotalStreams { get; set; }
        public double LocalListStreamsOfPlaylistStreams { get; set; }
        public double TotalListStreamsOfPlaylistStreams { get; set; }
        public long TotalStreams { get; set; }
        public long PlaylistSourceStreams { get; set; }
        public long LocalListStreams { get; set; }
        public long TotalListStreams { get; set; }
    }

    /// <summary>
    /// Browse series keyed by category id and name as well as country.
    /// </summary>
    public class BrowseSeriesViewModel : SeriesViewModel<int>
    {
        public string CategoryId { get; set; }
        public string CountryCode { get; set; }
        public string CategoryName { get; set; }
    }

    /// <summary>
    /// Whole track counts per country, paired with the double ratios of
    /// TrackPercentageSeriesViewModel.
    /// </summary>
    public class TrackAmountSeriesViewModel : SeriesViewModel<int>
    {
        public string CountryCode { get; set; }
    }

    public class TrackPercentageSeriesViewModel : SeriesViewModel<double>
    {
        public string CountryCode { get; set; }
    }

    public class SonyPercentageFilter
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string PlaylistUri { get; set; }
        public string PlaylistId { get; set; }
    }

    /// <summary>
    /// The constructor creates all three series lists but leaves Filter null.
    /// </summary>
    public class SonyPercentageGraphViewModel
    {
        public SonyPercentageGraphViewModel()
        {
            TotalTracksSeries = new List<TrackAmountSeriesViewModel>();
            SonyTracksSeries = new List<TrackAmountSeriesViewModel>();
            SonyPercentageSeries = new List<TrackPercentageSeriesViewModel>();
        }

        public List<TrackAmountSeriesViewModel> TotalTracksSeries { get; set; }
        public List<TrackAmountSeriesViewModel> SonyTracksSeries { get; set; }
        public List<TrackPercentageSeriesViewModel> SonyPercentageSeries { get; set; }
        public SonyPercentageFilter Filter { get; set; }
    }
}
