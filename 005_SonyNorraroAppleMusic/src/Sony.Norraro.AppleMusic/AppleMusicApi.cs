/*
 * Wraps a music catalog web API. Each method builds a storefront-specific request path, fetches
 * the JSON body as a string through one shared HttpClient created in the constructor, and
 * deserializes it with Json.NET into model types. Chart and playlist-track methods follow each
 * page's next link and concatenate the data from every page. Chart pages fetched through
 * GetChartResponseAsync, and single playlists fetched with a job name, are also passed with their
 * URL to the shared ResponseCollector. The only shared state is the client, the token generator
 * and the collector, all set once in the constructor.
 */
using Flurl;
using Newtonsoft.Json;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.Core.ResponseCollector;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic
{
    public class AppleMusicApi
    {
        /// <summary>
        /// Read by BuildApiHttpClient to build the request handler, so it must be assigned before
        /// the client is built.
        /// </summary>
        private readonly AppleMusicTokenGenerator _tokenGenerator;
        /// <summary>
        /// One client serves every request, and relative paths resolve against its BaseAddress.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Receives the URL, a job label and the raw body for chart pages, and for single playlists
        /// when a job name is given.
        /// </summary>
        private readonly ResponseCollector _responseCollector;

        public AppleMusicApi(AppleMusicTokenGenerator tokenGenerator, ResponseCollector responseCollector)
        {
            // Assignment order matters: _tokenGenerator must be set before BuildApiHttpClient
            // reads it on the next lines.
            _tokenGenerator = tokenGenerator;
            _responseCollector = responseCollector;
            _client = BuildApiHttpClient();
        }

        public async Task<ChartSong> GetSongChartAsync(string storeFront = null, string genreId = null)
        {
            // Built by plain concatenation, so a null argument becomes an empty piece; storeFront
            // "us" with genreId null gives "/v1/catalog/us/charts?types=songs&genre=&limit=100".
            // The values are not escaped.
            var url = "/v1/catalog/" + storeFront + "/charts?types=songs&genre=" + genreId + "&limit=100";

            var response = await _client.GetStringAsync(url);
            var response1 = JsonConvert.DeserializeObject<ChartResponse>(response);
            // Only the first songs chart in the first response is kept, and later pages are
            // appended to its data list in place.
            var chart = response1?.results?.songs?.FirstOrDefault();
            var next = chart?.next;

            // The next value is passed to the client as it is, so a relative link resolves against
            // the base address. A page with no songs chart ends the loop.
            while (!string.IsNullOrWhiteSpace(next))
            {
                // These follow-up pages go straight to the client and are not handed to the
                // response collector.
                response = await _client.GetStringAsync(next);
                response1 = JsonConvert.DeserializeObject<ChartResponse>(response);
                var chart1 = response1?.results?.songs?.FirstOrDefault();
                if (chart1 != null)
                {
                    chart.data.AddRange(chart1.data);
                    next = chart1.next;
                }
                else
                {
                    next = null;
                }
            }

            return chart;
        }

        /// <summary>
        /// Fetches all four chart types in one request through GetChartAsync, then pages every
        /// chart to its end. It returns a view model whose dictionaries map each chart name to its
        /// combined entries. The default limit is 50 items per page.
        /// </summary>
        public async Task<FullChartViewModel> GetFullChartAsync(string storeFront, long? genreId = null, int? limit = 50)
        {
            var chartResponse = await GetChartAsync(storeFront, null, genreId, limit);
            var viewModel = new FullChartViewModel();

            // The four blocks below are identical apart from the item type, and each is skipped
            // when the response lacks that type.
            if (chartResponse.results.musicVideos != null)
            {
                // Charts whose data is null are skipped, so they get no key in the view model.
                foreach (var musicVideo in chartResponse.results.musicVideos.Where(p => p.data != null))
                {
                    var musicVideoData = new List<ChartMusicVideoData>();
                    musicVideoData.AddRange(musicVideo.data);
                    var next = musicVideo.next;
                    while (next != null)
                    {
                        var pageResponse = await GetChartResponseAsync(next);
                        // Each follow-up page contributes only the first chart of this type,
                        // matched by position rather than by name. A page with no such chart, or
                        // with null data, stops paging.
                        var chart1 = pageResponse?.results.musicVideos?.FirstOrDefault()?.data;
                        if (chart1 != null)
                        {
                            var firstMusicVideo = pageResponse.results.musicVideos.First();
                            musicVideoData.AddRange(firstMusicVideo.data);
                            next = firstMusicVideo.next;
                        }
                        else
                        {
                            next = null;
                        }
                    }
                    // The key is the chart name from the first page, and the value holds the
                    // entries from all pages.
                    viewModel.MusicVideos.Add(musicVideo.chart, musicVideoData);
                }
            }

            if (chartResponse.results.songs != null)
            {
                foreach (var song in chartResponse.results.songs.Where(p => p.data != null))
                {
                    var songData = new List<ChartSongData>();
                    songData.AddRange(song.data);
                    var next = song.next;
                    
                    while (next != null)
                    {
                        var pageResponse = await GetChartResponseAsync(next);
                        var chart1 = pageResponse?.results.songs?.FirstOrDefault()?.data;
                        if (chart1 != null)
                        {
                            var firstSong = pageResponse.results.songs.First();
                            songData.AddRange(firstSong.data);
                            next = firstSong.next;
                        }
                        else
                        {
                            next = null;
                        }
                    }

                    // Same keying as for music videos: the first-page chart name maps to the
                    // entries from all pages.
                    viewModel.Songs.Add(song.chart, songData);
                }
            }

            if (chartResponse.results.albums != null)
            {
                foreach (var album in chartResponse.results.albums.Where(p => p.data != null))
                {
                    var albumData = new List<ChartAlbumData>();
                    albumData.AddRange(album.data);
                    var next = album.next;

                    while (next != null)
                    {
                        var pageResponse = await GetChartResponseAsync(next);
                        var chart1 = pageResponse?.results.albums?.FirstOrDefault()?.data;
                        if (chart1 != null)
                        {
                            var firstAlbum = pageResponse.results.albums.First();
                            albumData.AddRange(firstAlbum.data);
                            next = firstAlbum.next;
                        }
                        else
                        {
                            next = null;
                        }
                    }

                    // Album entries from every page, keyed by the first-page chart name.
                    viewModel.Albums.Add(album.chart, albumData);
                }
            }

            if (chartResponse.results.playlists != null)
            {
                foreach (var playlist in chartResponse.results.playlists.Where(p => p.data != null))
                {
                    var playlistData = new List<ChartPlaylistData>();
                    playlistData.AddRange(playlist.data);
                    var next = playlist.next;

                    while (next != null)
                    {
                        var pageResponse = await GetChartResponseAsync(next);
                        var chart1 = pageResponse?.results.playlists?.FirstOrDefault()?.data;
                        if (chart1 != null)
                        {
                            var firstPlaylist = pageResponse.results.playlists.First();
                            playlistData.AddRange(firstPlaylist.data);
                            next = firstPlaylist.next;
                        }
                        else
                        {
                            next = null;
                        }
                    }

                    // Playlist entries from every page, keyed by the first-page chart name.
                    viewModel.Playlists.Add(playlist.chart, playlistData);
                }
            }

            return viewModel;
        }

        public async Task<ChartResponse> GetChartAsync(string storeFront, string chartType = null, long? genreId = null, int? limit = null)
        {
            // An empty or whitespace chartType requests all four types together.
            if (string.IsNullOrWhiteSpace(chartType))
            {
                chartType = "albums,songs,music-videos,playlists";
            }
            // genre and limit are appended only when supplied; storeFront "gb", genreId 14 and
            // limit 20 give
            // "/v1/catalog/gb/charts?types=albums,songs,music-videos,playlists&genre=14&limit=20".
            var url = new Url("/v1/catalog/" + storeFront + "/charts?types=" + chartType);
            if (genreId != null)
            {
                url.SetQueryParam("genre", genreId);
            }
            if (limit != null)
            {
                url.SetQueryParam("limit", limit.Value);
            }
            return await GetChartResponseAsync(url);
        }

        /// <summary>
        /// Collects every entry of one named songs chart across all of its pages, and returns an
        /// empty list when that chart is absent from the first response.
        /// </summary>
        public async Task<List<ChartSongData>> GetPaginatedSongChartAsync(string storeFront, string chartname, long? genreId = null, int? limit = 50)
        {
            var url = new Url("/v1/catalog/" + storeFront + "/charts?types=songs");
            if (genreId != null)
            {
                url.SetQueryParam("genre", genreId);
            }
            if (limit != null)
            {
                url.SetQueryParam("limit", limit.Value);
            }

            List<ChartSongData> chartSongDatas = new List<ChartSongData>();
            var response = await GetChartResponseAsync(url);
            // SingleOrDefault throws InvalidOperationException if two song charts share this name.
            var chartData = response.results.songs.SingleOrDefault(p => p.chart == chartname);
            
            if (chartData?.data != null)
            { 
                chartSongDatas.AddRange(chartData.data);
                var next = chartData.next;

                while (next != null)
                {
                    var nextUrl = new Url(next);
                    // The limit is set again on every next link and replaces any limit already
                    // there. With limit 50, each follow-up page is requested with limit=50.
                    nextUrl.SetQueryParam("limit", limit);
                    response = await GetChartResponseAsync(nextUrl);
                    // Follow-up pages are matched by chart name, unlike GetFullChartAsync, which
                    // takes the first chart.
                    var chartSongData = response?.results?.songs?.SingleOrDefault(p => p.chart == chartname);
                    if (chartSongData?.data != null)
                    {
                        chartSongDatas.AddRange(chartSongData.data);

                        next = chartSongData.next;
                    }
                    else
                    {
                        next = null;
                    }
                }
            }
            return chartSongDatas;
        }

        /// <summary>
        /// Every chart request that goes through here hands the raw body to the collector under the
        /// "FetchAppleMusicCharts" label. This happens before deserializing, so the body is
        /// collected even if parsing then fails.
        /// </summary>
        private async Task<ChartResponse> GetChartResponseAsync(Url url)
        {
            var response = await _client.GetStringAsync(url);
            _responseCollector.PrepareFile(url, "FetchAppleMusicCharts", response);
            return JsonConvert.DeserializeObject<ChartResponse>(response);
        }

        public async Task<List<GenreData>> GetChartGenresAsync(string storeFront)
        {
            // Only this method lower-cases the storefront; the others pass it through unchanged.
            var url = "/v1/catalog/" + storeFront.ToLowerInvariant() + "/genres";
            var genresResponse = await _client.GetStringAsync(url);
            // Unlike the playlist methods, this result has no null guard before reading data.
            return JsonConvert.DeserializeObject<ChartGenresResponse>(genresResponse).data;
        }

        public async Task<AllStorefrontsResponse> GetAllStorefrontsAsync()
        {
            var url = "/v1/storefronts";
            var storefrontResponse = await _client.GetStringAsync(url);
            return JsonConvert.DeserializeObject<AllStorefrontsResponse>(storefrontResponse);
        }

        public async Task<List<PlaylistData>> GetPlaylistsAsync(string storeFront, IEnumerable<string> playlistIds)
        {
            // Ids are joined with commas into a single request; an empty sequence yields "ids=".
            var url = "/v1/catalog/" + storeFront + "/playlists?ids=" + string.Join(",", playlistIds);
            var playlistResponse = await _client.GetStringAsync(url);

            var response = JsonConvert.DeserializeObject<PlaylistResponse>(playlistResponse);

            // Returns null if the body deserializes to null.
            return response?.data;
        }
        public async Task<List<PlaylistData>> GetPlaylistsWithFullTracklistsAsync(string storefront, IEnumerable<string> playlistIds)
        {
            var url = "/v1/catalog/" + storefront + "/playlists?ids=" + string.Join(",", playlistIds);
            var playlistResponse = await _client.GetStringAsync(url);

            var response = JsonConvert.DeserializeObject<PlaylistResponse>(playlistResponse);

            if (response?.data != null)
            {
                // A playlist whose embedded track list has 100 or more entries is fetched again
                // from the paginated tracks endpoint. Shorter embedded lists are kept as they are.
                if (response.data.Any(x => x.relationships?.tracks?.data?.Count >= 100))
                {
                    foreach (var trackDataList in response.data.Where(
                        x => x?.relationships?.tracks?.data.Count >= 100))
                    {
                        // Playlists are refetched one after another, and each embedded list is
                        // replaced by the full paged list.
                        trackDataList.relationships.tracks.data = await GetPlaylistTracksAsync(storefront, trackDataList.id);
                    }
                }
            }

            return response?.data;
        }

        public async Task<List<TrackData>> GetPlaylistTracksAsync(string storefront, string playlistId)
        {
            List<TrackData> tracks = new List<TrackData>();
            // The interpolation inserts the literal 300, so pages hold up to 300 tracks.
            string url = $"/v1/catalog/{storefront}/playlists/{playlistId}/tracks?limit={300}";

            // A do-while loop, so at least one request is always made. It stops once a page's Next
            // is null.
            do
            {
                var playlistResponse = await _client.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<PaginatedTracks>(playlistResponse);
                tracks.AddRange(response.Data);

                // construct the url for next chunk of tracks
                url = response.Next == null ? null : new Url(response.Next).SetQueryParam("limit", 300);

            } while (url != null);
            // Tracks come back in page order, concatenated.
            return tracks;
        }

        /// <summary>
        /// When jobName is non-empty, the raw playlist body is handed to the collector under that
        /// label before being deserialized.
        /// </summary>
        public async Task<PlaylistData> GetPlaylistAsync(string storeFront, string playlistId,string jobName = null)
        {
            var url = "/v1/catalog/" + storeFront + "/playlists/" + playlistId;
            var playlistResponse = await _client.GetStringAsync(url);
           
            if (!string.IsNullOrEmpty(jobName))
            {
                _responseCollector.PrepareFile(url, jobName, playlistResponse);
            }

            var response = JsonConvert.DeserializeObject<PlaylistResponse>(playlistResponse);

            // Returns only the first playlist in the response, or null when there is none.
            return response?.data?.FirstOrDefault();
        }
        public async Task<PlaylistData> GetPlaylistWithFullTracklistAsync(string storefront, string playlistId)
        {
            var url = "/v1/catalog/" + storefront + "/playlists/" + playlistId;
            var playlistResponse = await _client.GetStringAsync(url);

            var response = JsonConvert.DeserializeObject<PlaylistResponse>(playlistResponse);
            var playlistData = response?.data?.FirstOrDefault();

            // Uses the same 100-track threshold as GetPlaylistsWithFullTracklistsAsync; smaller
            // playlists keep their embedded tracks.
            if (playlistData?.relationships?.tracks?.data?.Count >= 100)
            {
                playlistData.relationships.tracks.data = await GetPlaylistTracksAsync(storefront, playlistId);
            }

            return playlistData;
        }

        public async Task<List<CuratorResponseData>> GetCuratorsAsync(string storeFrontId, IEnumerable<string> curatorIds)
        {
            var url = "/v1/catalog/" + storeFrontId + "/curators";
            var curatorUrl = new Url(url);
            // The ids are joined with commas into one query value, which Flurl sets on the URL.
            curatorUrl.SetQueryParam("ids", "" + string.Join(",", curatorIds));
            var task = await _client.GetStringAsync(curatorUrl);
            var response = JsonConvert.DeserializeObject<CuratorResponse>(task);

            return response?.data;
        }

        /// <summary>
        /// Creates the single client with cookies disabled and gzip/deflate decompression. The auth
        /// handler built from the token generator wraps the HttpClientHandler as its inner handler.
        /// </summary>
        private HttpClient BuildApiHttpClient()
        {
            // handler can't be shared across multiple clients
            var handler = new HttpClientHandler
            {
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            // The base address lets every method pass relative paths such as "/v1/storefronts".
            var client = new HttpClient(new AppleMusicAuthClientCredentialsHttpMessageHandler(_tokenGenerator, handler))
            {
                BaseAddress = new Uri("https://api.music.apple.com"),
            };

            return client;
        }

        #region Meta Data Methods

        /// <summary>
        /// Fetches all requested songs in one call with a comma-joined ids parameter, and reads
        /// data without a null guard.
        /// </summary>
        public async Task<List<SongData>> GetSongsAsync(string storefrontId, IEnumerable<long> songIds)
        {
            var url = "/v1/catalog/" + storefrontId + "/songs";
            var songUrl = new Url(url);
            songUrl.SetQueryParam("ids", "" + string.Join(",", songIds));
            var task = await _client.GetStringAsync(songUrl);
            return JsonConvert.DeserializeObject<MultipleSongsResponse>(task).data;
        }

        /// <summary>
        /// Same pattern as GetSongsAsync, for albums deserialized as Albums.
        /// </summary>
        public async Task<List<AlbumData>> GetAlbumsAsync(string storefrontId, IEnumerable<long> albumIds)
        {
            var url = "/v1/catalog/" + storefrontId + "/albums";
            var albumUrl = new Url(url);
            albumUrl.SetQueryParam("ids", "" + string.Join(",", albumIds));
            var task = await _client.GetStringAsync(albumUrl);

            return JsonConvert.DeserializeObject<Albums>(task).data;
        }

        /// <summary>
        /// Same pattern as GetSongsAsync, for artists.
        /// </summary>
        public async Task<List<ArtistData>> GetArtistsAsync(string storefrontId, IEnumerable<long> artistIds)
        {
            var url = "/v1/catalog/" + storefrontId + "/artists";
            var artistUrl = new Url(url);
            artistUrl.SetQueryParam("ids", "" + string.Join(",", artistIds));
            var task = await _client.GetStringAsync(artistUrl);
            return JsonConvert.DeserializeObject<MultipleArtistsResponse>(task).data;
        }

        #endregion
    }
}
