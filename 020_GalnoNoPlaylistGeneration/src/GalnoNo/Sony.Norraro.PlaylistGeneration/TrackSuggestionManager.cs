/*
 * Builds ranked lists of ExtendedTrackSuggestion, either for an artist plus its similar artists or
 * for a genre tag, and caches most of these lists in the distributed cache. The artist paths drop
 * blacklisted artists and fetch each remaining artist's top tracks. They mark a track IsSonyTrack
 * when its ISRC is among the strings _sonyMusicManager returns, then score each artist's first few
 * tracks from its match value. The genre paths start from tracks ranked for a tag and score them
 * from their rank weight. GetSonyTrackLookup and the single-artist GetTracksAsync read and write
 * the same per-artist "SonyTracks:{name}:{region}" cache entries. Optional SearchTracksParameters
 * narrow tracks by tempo, danceability, energy, hotness and duration ranges through
 * MatchesParameters.
 */
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.Blacklists;
using Sony.Norraro.Core.SonyMusic;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MoreLinq;
using Logger = NLog.Logger;

namespace Sony.Norraro.PlaylistGeneration
{
    /// <summary>
    /// Keeps no per-call state of its own; all fields are readonly references set once in the
    /// constructor, and results persist only through the distributed cache.
    /// </summary>
    public class TrackSuggestionManager2
    {
        private readonly IApplicationInstanceManager _applicationInstanceManager;
        /// <summary>
        /// Supplies similar artists, top tracks and tag-ranked tracks; every suggestion path starts
        /// with a call to it.
        /// </summary>
        private readonly PlaylistGenerationManager _playlistGenerationManager;
        /// <summary>
        /// Holds finished suggestion lists for two days and per-artist lists of flagged ISRCs for
        /// one or three days, depending on which method wrote them.
        /// </summary>
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly BlacklistManager _blacklistManager;
        /// <summary>
        /// Given ISRCs and a region, returns the ISRC strings this class treats as flagged.
        /// </summary>
        private readonly SonyMusicManager _sonyMusicManager;
        private readonly Logger _logger;

        public TrackSuggestionManager2(
            IApplicationInstanceManager applicationInstanceManager,
            PlaylistGenerationManager playlistGenerationManager,
            DistributedCacheHandler distributedCacheHandler,
            BlacklistManager blacklistManager,
            SonyMusicManager sonyMusicManager)
        {
            this._applicationInstanceManager = applicationInstanceManager;
            this._playlistGenerationManager = playlistGenerationManager;
            this._distributedCacheHandler = distributedCacheHandler;
            this._blacklistManager = blacklistManager;
            this._sonyMusicManager = sonyMusicManager;
            // Named logger, so this class's output is tagged "TrackSuggestionManager2".
            this._logger = LogManager.GetLogger("TrackSuggestionManager2");
        }

        /// <summary>
        /// Returns up to 1000 suggestions for the artist and its similar artists, with at most five
        /// tracks per artist, and reads the cache first. A score is SimilarArtistMatch.Match,
        /// multiplied by 1.5 when the artist has any flagged track. For example, the seed artist
        /// (match 100) with a flagged track scores 150.
        /// </summary>
        public async Task<List<ExtendedTrackSuggestion>> GetSuggestedTracksAsync(
             Application application,
             string spotifyRegionCode,
             Artist artist,
             ServiceType serviceType = ServiceType.Spotify)
        {
            // Only ties together the debug log lines of one call.
            Guid requestId = Guid.NewGuid();
            // Both the prefix and GetCacheKey3 carry version tags, and changing either one orphans
            // existing entries. The literals 5 and 1000 mirror the Take(5) and Take(1000) below.
            string cacheKey = "GetSuggestedTracks-3.7:" + this.GetCacheKey3(application, spotifyRegionCode, artist, 5, 1000, serviceType);
            var trackSuggestions = _distributedCacheHandler.GetList<ExtendedTrackSuggestion>(cacheKey);
            // A cached empty list counts as a hit here, whereas the genre path rebuilds on an
            // empty list.
            if (trackSuggestions != null)
            {
                _logger.Debug("Request: {0}. Found existing recommendation for {1} for region {2}", requestId, artist.Name, spotifyRegionCode);
                return trackSuggestions;
            }

            // The seed artist goes in first with match 100, so it is scored like any similar
            // artist.
            var allArtists = new List<SimilarArtistMatch>
            {
                new SimilarArtistMatch(artist, 100)
            };
            allArtists.AddRange(await this._playlistGenerationManager.GetSimilarArtistsAsync(artist, 100));
            // Drops null entries and entries without an Artist before anything dereferences
            // a.Artist.
            var artists = allArtists.Where(a => a != null && a.Artist != null).ToList();

            artists = this.IsNotBlackListed(application, artists).ToList();
            // DistinctBy keeps the first entry per name and runs before sorting, so if the similar
            // list repeats the seed's name, the seed's match-100 entry is kept. Ties on Match put
            // artists flagged IsSonyArtist first.
            artists = artists.DistinctBy(a => a.Artist.Name).OrderByDescending(s => s.Match).ThenByDescending(s => s.Artist.IsSonyArtist).ToList();

            // A ConcurrentBag, whose enumeration order is not insertion order.
            var localSuggestions = new ConcurrentBag<ExtendedTrackSuggestion>();

            // One batched fetch for all artists; artists whose name is not a key of the result are
            // skipped in the loop.
            var artistTrackLookup = await GetTracksAsync(artists.Select(a => a.Artist.Name).ToList(), spotifyRegionCode, serviceType);
            foreach (var item in artists)
            {
                var localArtistToUse = item;
                string key = localArtistToUse.Artist.Name;
                // Exact, case-sensitive match on the name passed to GetTracksAsync.
                if (artistTrackLookup.ContainsKey(key))
                {
                    var artistTracks = artistTrackLookup[key];

                    // For Deezer only tracks with a DeezerId survive; for other services the list
                    // is unchanged.
                    artistTracks = FilterTracks(artistTracks, serviceType);

                    // Flagged tracks come first, then tracks by their position in the fetched
                    // top-track list, so the five taken below prefer flagged tracks over rank.
                    artistTracks = artistTracks.OrderByDescending(t => t.IsSonyTrack)
                        .ThenBy(t => t.Index).ToList();

                    if (artistTracks.Any())
                    {
                        var matchingTracks = artistTracks.Take(5).ToList();
                        if (matchingTracks.Any())
                        {
                            // Computed over all filtered tracks, but because of the sort above it
                            // equals whether the first taken track is flagged. The int cast
                            // truncates: match 87 with a flagged track gives 130.5, stored as 130.
                            bool artistIsSony = artistTracks.Any(t => t.IsSonyTrack);

                            matchingTracks.Select(t => new ExtendedTrackSuggestion
                            {
                                Artist = localArtistToUse.Artist,
                                ExtendedTrack = t.ExtendedTrack,
                                Score = (int)(artistIsSony ? localArtistToUse.Match * 1.5 : localArtistToUse.Match),
                            }).ForEach(localSuggestions.Add);
                        }
                    }
                }
            }

            _logger.Debug("Request {0}. Done with artist {1} and region {2}", requestId, artist.Name, spotifyRegionCode);
            // Deduplicates by the chosen service's identifier, then keeps the 1000 highest scores.
            // Which of two suggestions sharing an identifier survives depends on the bag's
            // enumeration order.
            if (serviceType == ServiceType.Spotify)
            {
                trackSuggestions = localSuggestions.DistinctBy(t => t.ExtendedTrack.SpotifyLink)
                          .OrderByDescending(t => t.Score).Take(1000).ToList();
            }
            else if (serviceType == ServiceType.Deezer)
            {
                trackSuggestions = localSuggestions.DistinctBy(t => t.ExtendedTrack.DeezerId)
                          .OrderByDescending(t => t.Score).Take(1000).ToList();
            }

            // Cached for two days, with the expiry computed in UTC.
            _distributedCacheHandler.PutList(cacheKey, trackSuggestions, expiresAt: DateTime.UtcNow.AddDays(2));

            return trackSuggestions;
        }

        /// <summary>
        /// Applies only the service filter: for Deezer, tracks without a DeezerId are dropped; for
        /// null or any other service, the same list instance is returned.
        /// </summary>
        private List<TrackInfo> FilterTracks(List<TrackInfo> artistTracks, ServiceType? serviceType)
        {
            if (serviceType.HasValue && serviceType.Value == ServiceType.Deezer)
            {
                return artistTracks.Where(t => t.ExtendedTrack.DeezerId != null).ToList();
            }

            return artistTracks;
        }

        /// <summary>
        /// Fetches top tracks for many artists in one call, then builds TrackInfo entries holding
        /// each track's position and whether its ISRC is in the flagged lookup. Keys are the artist
        /// names as returned by GetExtendedTopTracksForArtistsAsync.
        /// </summary>
        private async Task<Dictionary<string, List<TrackInfo>>> GetTracksAsync(List<string> artists, string spotifyRegionCode, ServiceType serviceType)
        {
            var allArtistsTrackInfos = new ConcurrentDictionary<string, List<TrackInfo>>();

            var allArtistTracks = await this._playlistGenerationManager.GetExtendedTopTracksForArtistsAsync(artists, 100, spotifyRegionCode, false, serviceType);
            // Must run after the top-track fetch, since it needs those tracks' ISRCs for artists
            // with no cached flags.
            var sonyLookup = await GetSonyTrackLookup(spotifyRegionCode, allArtistTracks);

            foreach (var artistInfo in allArtistTracks)
            {
                // Index keeps the track's position in fetched order, which later breaks ties after
                // the flag.
                var trackInfos = artistInfo.Value.ItemIndex().Select(t => new TrackInfo
                {
                    ExtendedTrack = t.Item,
                    IsSonyTrack = sonyLookup.Contains(t.Item.ISRC),
                    Index = t.Index
                }).ToList();

                allArtistsTrackInfos.TryAdd(artistInfo.Key, trackInfos);
            }

            // Copied into a plain Dictionary with the default, case-sensitive string comparer.
            return allArtistsTrackInfos.ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Returns the flagged ISRCs of all given artists as a lookup that is used only for
        /// Contains. Artists with a cached "SonyTracks" entry reuse it; the rest are checked in
        /// batches, and their results are cached for three days. Example: three artists, one cached
        /// and the other two sharing 2500 distinct non-blank ISRCs, cost three IsSonyTracksAsync
        /// calls of 1000, 1000 and 500.
        /// </summary>
        private async Task<ILookup<string, string>> GetSonyTrackLookup(string spotifyRegionCode, Dictionary<string, List<ExtendedTrack>> allArtistTracks)
        {
            var sonyISRCs = new ConcurrentBag<string>();
            var sonyLookupArtistTracks = new ConcurrentDictionary<string, List<ExtendedTrack>>();

            foreach (var artistInfo in allArtistTracks)
            {
                string sonyTracksCacheKey = "SonyTracks:" + artistInfo.Key + ":" + spotifyRegionCode;
                // The as-cast turns a missing entry, or one stored as another type, into null,
                // which sends that artist to the live lookup.
                var cachedSonyISRCs = this._distributedCacheHandler.Get(sonyTracksCacheKey) as List<string>;

                if (cachedSonyISRCs != null)
                {
                    cachedSonyISRCs.ForEach(t => sonyISRCs.Add(t));
                }
                else
                {
                    sonyLookupArtistTracks.TryAdd(artistInfo.Key, artistInfo.Value);
                }
            }

            // Blank ISRCs are dropped, and an ISRC shared by several artists is sent only once.
            var artistTrackISRCs = sonyLookupArtistTracks.SelectMany(p => p.Value).Select(t => t.ISRC).Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();

            _logger.Debug("Doing sony track lookup for tracks from {0} artists in region {1}", sonyLookupArtistTracks.Count, spotifyRegionCode);
            var extraLookupSonyTracks = new ConcurrentBag<string>();
            // MoreLinq Batch yields chunks of at most 1000, and each chunk is awaited before the
            // next is sent.
            foreach (var artistTrackISRCBatch in artistTrackISRCs.Batch(1000))
            {
                var sonyTracksAsync = await this._sonyMusicManager.IsSonyTracksAsync(artistTrackISRCBatch.ToList(), spotifyRegionCode);
                foreach (var track in sonyTracksAsync)
                {
                    extraLookupSonyTracks.Add(track);
                }
            }

            // Each looked-up artist gets its own cache entry holding the flagged ISRCs among its
            // own tracks. An artist with none gets an empty list, which counts as a hit on the
            // next call.
            foreach (var artistInfo in sonyLookupArtistTracks)
            {
                var trackISRCs = artistInfo.Value.Where(t => !string.IsNullOrWhiteSpace(t.ISRC)).Select(t => t.ISRC);
                // Intersect yields each value present in both sequences once.
                var artistSonyISRCs = extraLookupSonyTracks.Intersect(trackISRCs).ToList();

                string sonyTracksCacheKey = "SonyTracks:" + artistInfo.Key + ":" + spotifyRegionCode;
                this._distributedCacheHandler.Put(sonyTracksCacheKey, artistSonyISRCs, DateTime.Now.AddDays(3));
                artistSonyISRCs.ForEach(a => sonyISRCs.Add(a));
            }

            // Duplicates from overlapping artists do no harm, because callers only test
            // membership.
            var sonyLookup = sonyISRCs.ToLookup(t => t);
            return sonyLookup;
        }

        /// <summary>
        /// Single-artist version of the fetch. Flagged ISRCs come from the shared "SonyTracks"
        /// entry or, on a miss, from _sonyMusicManager, and that result is cached for one day.
        /// Returns TrackInfo in fetched order, with Index set to each track's position.
        /// </summary>
        public async Task<List<TrackInfo>> GetTracksAsync(Artist artist, string spotifyRegionCode)
        {
            var artistTracks = (await this._playlistGenerationManager.GetExtendedTopTracksAsync(artist, 100, spotifyRegionCode))
                .ToList();

            string sonyTracksCacheKey = "SonyTracks:" + artist.Name + ":" + spotifyRegionCode;
            // Same key format as GetSonyTrackLookup, so an entry written by either method can be
            // read by both.
            IEnumerable<string> sonyISRCs = this._distributedCacheHandler.Get(sonyTracksCacheKey) as List<string>;

            if (sonyISRCs == null)
            {
                // Only non-blank ISRCs are sent, so a track without an ISRC can never be flagged.
                sonyISRCs = await this._sonyMusicManager.IsSonyTracksAsync(artistTracks
                     .Where(t => !string.IsNullOrWhiteSpace(t.ISRC))
                     .Select(t => t.ISRC).ToList(), spotifyRegionCode);

                // One day here, against the three days GetSonyTrackLookup uses for the same key.
                this._distributedCacheHandler.Put(sonyTracksCacheKey, sonyISRCs, DateTime.Now.AddDays(1));
            }

            var sonyLookup = sonyISRCs.ToLookup(t => t);
            var trackInfos = artistTracks.ItemIndex().Select(t => new TrackInfo
            {
                ExtendedTrack = t.Item,
                IsSonyTrack = sonyLookup.Contains(t.Item.ISRC),
                Index = t.Index
            }).ToList();

            return trackInfos;
        }

        /// <summary>
        /// Ranks tag tracks directly. After optional parameter filtering, every remaining track of
        /// an artist scores max(1000 - lowest weight among that artist's tracks, 1). Example: an
        /// artist whose best track has weight 12 scores 988 on every track, and a lowest weight of
        /// 1500 gives 1. Results are deduplicated by SpotifyLink and cut to 1000.
        /// </summary>
        public async Task<List<ExtendedTrackSuggestion>> GetSuggestedTracksForGenreNewAsync(
           Genre genre,
           string regionCode,
           SearchTracksParameters searchTracksParameters = null)
        {
            // A null service type makes the key end in "-null", so it cannot match the keys of the
            // service-specific genre path.
            string cacheKey = this.GetSuggestedTracksForGenreCacheKey(genre.LastFMTag, regionCode, null, searchTracksParameters);
            var trackSuggestions = this._distributedCacheHandler.GetList<ExtendedTrackSuggestion>(cacheKey);
            if (trackSuggestions != null)
            {
                return trackSuggestions;
            }

            var localTrackSuggestions = new ConcurrentBag<ExtendedTrackSuggestion>();
            List<RankedItem<ExtendedTrack>> tracks = await _playlistGenerationManager.GetExtendedTracksForTag(genre, regionCode, false);
            if (searchTracksParameters != null)
            {
                // Keeps only tracks inside every set range; see MatchesParameters.
                tracks = tracks.Where(p => MatchesParameters(p.Item, searchTracksParameters)).ToList();
            }

            // Groups on the exact ArtistName string, and the Artist built below carries only that
            // name.
            foreach (var artistTracks in tracks.GroupBy(t => t.Item.ArtistName))
            {
                int minWeight = artistTracks.Min(a => a.Weight);
                double calculatedMatch = Math.Max(1000 - minWeight, 1);
                foreach (RankedItem<ExtendedTrack> trackInfo in artistTracks)
                {
                    var suggestion = new ExtendedTrackSuggestion
                    {
                        Artist = new Artist(trackInfo.Item.ArtistName),
                        ExtendedTrack = trackInfo.Item,
                        Score = (int)calculatedMatch
                    };

                    localTrackSuggestions.Add(suggestion);
                }
            }

            trackSuggestions = localTrackSuggestions.DistinctBy(t => t.ExtendedTrack.SpotifyLink)
                .OrderByDescending(t => t.Score).Take(1000).ToList();

            return trackSuggestions;
        }

        /// <summary>
        /// Starts from the tag's top tracks and fetches each listed artist's own top tracks. It
        /// keeps at most three per artist whose normalized titles match tag tracks, and scores them
        /// from the artist's best tag weight. Returns up to 300 suggestions, deduplicated by the
        /// chosen service's identifier and cached for two days.
        /// </summary>
        public async Task<List<ExtendedTrackSuggestion>> GetSuggestedTracksForGenreAsync(
           Genre genre,
           string regionCode,
           ServiceType serviceType = ServiceType.Spotify,
           SearchTracksParameters searchTracksParameters = null)
        {
            //CacheKey
            string cacheKey = this.GetSuggestedTracksForGenreCacheKey(genre.LastFMTag, regionCode, serviceType, searchTracksParameters);
            var trackSuggestions = this._distributedCacheHandler.GetList<ExtendedTrackSuggestion>(cacheKey);
            // An empty cached list is treated as a miss and rebuilt.
            if (trackSuggestions != null && trackSuggestions.Any())
            {
                return trackSuggestions;
            }

            var localTrackSuggestions = new ConcurrentBag<ExtendedTrackSuggestion>();

            var topTracks = await this._playlistGenerationManager.GetTopTracksForTagAsync(genre.LastFMTag);
            Console.WriteLine("Found {0} top tracks on lastfm", topTracks.Count);
            // Names are trimmed and deduplicated before the batched track and artist fetches.
            var artistsNames = topTracks.Select(t => t.Item.ArtistName.Trim()).Distinct().ToList();

            var artistTracks = await GetTracksAsync(artistsNames, regionCode, serviceType);

            var artists = await this._playlistGenerationManager.GetArtistsAsync(artistsNames);

            // A group is skipped unless it finds both an Artist (case-insensitive name match) and
            // an entry in artistTracks (exact key).
            foreach (var artistGroup in topTracks.GroupBy(g => g.Item.ArtistName))
            {
                var artistName = artistGroup.Key;

                var artist = artists.FirstOrDefault(a => a.Name.Equals(artistName, StringComparison.InvariantCultureIgnoreCase));
                if (artist == null || !artistTracks.ContainsKey(artistName))
                {
                    Console.WriteLine("Couldn't find artist {0}", artistName);
                    continue;
                }

                List<RankedItem<Track>> artistGroupTrackList = artistGroup.Select(t => t).ToList();

                var localTracks = artistTracks[artistName];
                localTracks = FilterTracks(localTracks, serviceType);

                if (localTracks == null)
                {
                    Console.WriteLine("Found no localTracks for artist {0}", artistName);
                    continue;
                }


                var distinctTracks = localTracks.ToList();
                // The inner join on normalized titles pairs local tracks with tag tracks, and a
                // local track matching several tag entries yields several pairs. Pairs are ordered
                // flagged first, then by lower tag weight, and DistinctBy on the raw title keeps
                // each title's best pair before the first three are taken.
                distinctTracks = distinctTracks
                    .Join(artistGroupTrackList,
                        localTrack => this.GetNormalizedTrackName(localTrack.ExtendedTrack.Title),
                        lastFmTrack => this.GetNormalizedTrackName(lastFmTrack.Item.Name),
                        (localTrack, lastFmTrack) => new
                        {
                            LastFmTrack = lastFmTrack,
                            LocalTrack = localTrack
                        })
                        .OrderByDescending(l => l.LocalTrack.IsSonyTrack)
                        .ThenBy(l => l.LastFmTrack.Weight)
                        .Select(l => l.LocalTrack)
                        .DistinctBy(t => t.ExtendedTrack.Title)
                        .Take(3).ToList();

                if (searchTracksParameters != null)
                {
                    // Runs after the three are chosen, so it can leave fewer than three.
                    distinctTracks = FilterTracks(distinctTracks, searchTracksParameters).ToList();
                }

                if (distinctTracks.Any())
                {
                    // The score is max(300 - lowest tag weight, 1), doubled if the first chosen
                    // track is flagged, otherwise multiplied by 1.2 if the artist is flagged.
                    // Example: weight 40 gives 260, which becomes 520 with a flagged first track
                    // or 312 for a flagged artist. The int cast truncates, so 1.2 × 257 = 308.4 is
                    // stored as 308.
                    var ms = artistGroup.Min(a => a.Weight);
                    double matchValue = Math.Max(300 - ms, 1);
                    if (distinctTracks.First().IsSonyTrack)
                    {
                        matchValue *= 2;
                    }
                    else if (artist.IsSonyArtist)
                    {
                        matchValue *= 1.2;
                    }


                    var initialTrackSuggestions = distinctTracks.Select(t => new ExtendedTrackSuggestion
                    {
                        Artist = artist,
                        ExtendedTrack = t.ExtendedTrack,
                        Score = (int)matchValue
                    });

                    foreach (var extendedTrackSuggestion in initialTrackSuggestions)
                    {
                        localTrackSuggestions.Add(extendedTrackSuggestion);
                    }
                }
            }

            Console.WriteLine("Got {0} track suggestions ", localTrackSuggestions.Count);

            // Starts empty, so a service type other than Spotify or Deezer returns and caches an
            // empty list.
            trackSuggestions = new List<ExtendedTrackSuggestion>();

            if (serviceType == ServiceType.Spotify)
            {
                trackSuggestions = localTrackSuggestions.DistinctBy(t => t.ExtendedTrack.SpotifyLink)
                    .OrderByDescending(t => t.Score).Take(300).ToList();
            }
            else if (serviceType == ServiceType.Deezer)
            {
                trackSuggestions = localTrackSuggestions.DistinctBy(t => t.ExtendedTrack.DeezerId)
                      .OrderByDescending(t => t.Score).Take(300).ToList();
            }

            _distributedCacheHandler.PutList(cacheKey, trackSuggestions, expiresAt: DateTime.UtcNow.AddDays(2));

            return trackSuggestions;
        }

        /// <summary>
        /// Normalizes a title for the join: lowercase, remove every parenthesized part, remove
        /// everything from the first hyphen, turn " &amp; " into " and ", strip the listed
        /// punctuation, then trim. Example: "Don't Stop (Remastered) - Live" becomes "dont stop".
        /// The " &amp; " swap only applies when spaces surround the ampersand.
        /// </summary>
        string GetNormalizedTrackName(string title)
        {
            return Regex.Replace(Regex.Replace(title.ToLowerInvariant(), @"\(.*?\)", string.Empty), @"-.*$", string.Empty)
                .Replace(" & ", " and ")
                .Replace("'", string.Empty)
                .Replace("`", string.Empty)
                .Replace("´", string.Empty)
                .Replace("!", string.Empty)
                .Replace(".", string.Empty)
                .Replace("?", string.Empty)
                .Replace("\"", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Builds the key from the version prefix, the type name, then tag and region separated by
        /// a space. Next comes "-" plus the service type or "null", then "|" plus the parameter key
        /// when parameters are given. Changing the prefix orphans all cached genre lists.
        /// </summary>
        string GetSuggestedTracksForGenreCacheKey(string genre, string regionCode, ServiceType? serviceType, SearchTracksParameters searchTracksParameters)
        {
            string cacheKey = "GetSuggestedTracksForGenre-2.6:" + typeof(ExtendedTrack) + ":" + genre + " " + regionCode;

            var serviceTypeKeyPart = serviceType == null ? "null" : serviceType.ToString();
            cacheKey += "-" + serviceTypeKeyPart;
            if (searchTracksParameters != null)
            {
                cacheKey += "|" + this.GetSearchTracksParameterCacheKey(searchTracksParameters);
            }

            return cacheKey;
        }

        /// <summary>
        /// Applies BoostSonyMatchValue2 to the Match of each artist flagged IsSonyArtist, so 80
        /// becomes 120.
        /// </summary>
        private void BoostSonyArtists2(IEnumerable<SimilarArtistMatch> artistsToUse)
        {
            artistsToUse.Where(a => a.Artist.IsSonyArtist).ToList().ForEach(a => { a.Match = this.BoostSonyMatchValue2(a.Match); });
        }

        private double BoostSonyMatchValue2(double score)
        {
            return score * 1.5;
        }

        /// <summary>
        /// Removes artists on the app's blacklist or the global push application's blacklist,
        /// comparing names lowercased with the invariant culture. Both blacklists are read and the
        /// lookup is built at call time, but the filtering runs only when the caller enumerates.
        /// </summary>
        private IEnumerable<SimilarArtistMatch> IsNotBlackListed(Application app, IEnumerable<SimilarArtistMatch> artistsToUse)
        {
            var blacklistedArtist = this._blacklistManager.GetBlacklistedArtists(app);
            var globalAppBlacklist = this._blacklistManager.GetBlacklistedArtists(this._applicationInstanceManager.GetGlobalPushApplication());
            var fullBlackList = blacklistedArtist.Union(globalAppBlacklist);
            var lookup = fullBlackList.ToLookup(b => b.ArtistName.ToLowerInvariant());
            return artistsToUse.Where(a => !lookup.Contains(a.Artist.Name.ToLowerInvariant()));
        }

        /// <summary>
        /// Joins all parts with "-". A null region becomes the text "null" because ToLower on null
        /// would throw. The region is lowercased so its case variants share an entry, while the
        /// artist name keeps its case.
        /// </summary>
        private string GetCacheKey3(Application application, string spotifyRegionCode, Artist artist, int tracksPerArtist, int maxArtists, ServiceType? serviceType)
        {
            if (spotifyRegionCode == null) spotifyRegionCode = "null";
            var serviceTypeKeyPart = serviceType == null ? "null" : serviceType.ToString();
            return string.Join("-", "GetSuggestedTracks-v6-", typeof(ExtendedTrack), application.ID, spotifyRegionCode.ToLower(), artist.Name, tracksPerArtist, maxArtists, serviceTypeKeyPart);
        }


        /// <summary>
        /// An artist path with no caching and no service choice. Each artist contributes the first
        /// five of its tracks that pass searchTracksParameters, in fetched order, and each scores
        /// the artist's possibly boosted match, truncated to int. Results are deduplicated by
        /// SpotifyLink, then ordered by score, artist name and title, all descending, and cut to
        /// 1000.
        /// </summary>
        public async Task<List<ExtendedTrackSuggestion>> GetSuggestedTracksWithLocalFilteringAsync(Application application, string spotifyRegionCode, string artistName, SearchTracksParameters searchTracksParameters)
        {
            var artist = new Artist(artistName);
            var allArtists = new List<SimilarArtistMatch>
            {
                new SimilarArtistMatch(artist, 100)
            };
            allArtists.AddRange(await this._playlistGenerationManager.GetSimilarArtistsAsync(artist, 100));
            var artists = allArtists.Where(a => a != null && a.Artist != null).ToList();

            artists = this.IsNotBlackListed(application, artists).ToList();
            // Boosting before DistinctBy and sorting changes the order: a flagged artist at 70
            // becomes 105 and sorts above an unflagged artist at 100.
            this.BoostSonyArtists2(artists);
            artists = artists.DistinctBy(a => a.Artist.Name).OrderByDescending(s => s.Match).ThenByDescending(s => s.Artist.IsSonyArtist).ToList();

            var localSuggestions = new ConcurrentBag<ExtendedTrackSuggestion>();
            // Each artist goes through the single-artist GetTracksAsync and its own "SonyTracks"
            // entry, and results are collected in the concurrent bag.
            await artists.ForEachAsync(5, async artistToUse =>
            {
                var localArtistToUse = artistToUse;
                IEnumerable<TrackInfo> artistTracks = await this.GetTracksAsync(artistToUse.Artist, spotifyRegionCode);
                if (artistTracks != null)
                {
                    // Unlike GetSuggestedTracksAsync, tracks are not re-sorted by flag, so these
                    // are the first five matches in fetched order.
                    IEnumerable<TrackInfo> matchingTracks = FilterTracks(artistTracks, searchTracksParameters).Take(5);
                    if (matchingTracks.Any())
                    {
                        var trackInfos = matchingTracks.Select(t => new ExtendedTrackSuggestion
                        {
                            Artist = localArtistToUse.Artist,
                            ExtendedTrack = t.ExtendedTrack,
                            Score = (int)localArtistToUse.Match
                        });

                        foreach (var localSuggestion in trackInfos)
                        {
                            localSuggestions.Add(localSuggestion);
                        }
                    }
                }
            });

            return localSuggestions.DistinctBy(t => t.ExtendedTrack.SpotifyLink)
                .OrderByDescending(t => t.Score).ThenByDescending(t => t.Artist.Name).ThenByDescending(t => t.ExtendedTrack.Title).Take(1000).ToList();
        }

        /// <summary>
        /// string.Join writes nulls as empty strings, so each unset bound keeps its slot between
        /// the "|" separators and keys stay positional.
        /// </summary>
        string GetSearchTracksParameterCacheKey(SearchTracksParameters searchTracksParameters)
        {
            return "SearchTracksParameters-1.2:" + string.Join("|",
                "First",
                searchTracksParameters.Tag,
                searchTracksParameters.Artists,
                searchTracksParameters.MaxDanceability,
                searchTracksParameters.MinDanceability,
                searchTracksParameters.MaxTempo,
                searchTracksParameters.MinTempo,
                searchTracksParameters.MaxEnergy,
                searchTracksParameters.MinEnergy,
                searchTracksParameters.MaxHotness,
                searchTracksParameters.MinHotness,
                searchTracksParameters.MaxDuration,
                searchTracksParameters.MinDuration);
        }

        /// <summary>
        /// Lazy: MatchesParameters runs only as the result is enumerated.
        /// </summary>
        private IEnumerable<TrackInfo> FilterTracks(IEnumerable<TrackInfo> artistTracks, SearchTracksParameters searchTracksParameters)
        {
            return artistTracks.Where(t => MatchesParameters(t.ExtendedTrack, searchTracksParameters));
        }

        /// <summary>
        /// A track passes only if all five properties pass; each property's declared type decides
        /// which range-check overload it uses.
        /// </summary>
        private bool MatchesParameters(ExtendedTrack track, SearchTracksParameters searchTracksParameters)
        {
            return
                IsWithinRangeAndSet(track.Tempo, searchTracksParameters.MinTempo, searchTracksParameters.MaxTempo) &&
                IsWithinRangeAndSet(track.Danceability, searchTracksParameters.MinDanceability, searchTracksParameters.MaxDanceability) &&
                IsWithinRangeAndSet(track.Energy, searchTracksParameters.MinEnergy, searchTracksParameters.MaxEnergy) &&
                IsWithinRangeAndSet(track.Hotness, searchTracksParameters.MinHotness, searchTracksParameters.MaxHotness) &&
                IsWithinRangeAndSet(track.Duration, searchTracksParameters.MinDuration, searchTracksParameters.MaxDuration);
        }

        /// <summary>
        /// For int properties 0 means unset, so once any bound is given, 0 fails. Bounds are
        /// inclusive: min 100 and max 140 accept 100 to 140 and reject 0 and 141. With no bounds,
        /// every value passes, 0 included.
        /// </summary>
        private bool IsWithinRangeAndSet(int value, int? min, int? max)
        {
            if (min != null || max != null)
            {
                if (value == 0)
                {
                    return false;
                }
            }

            if (min != null && !(value >= min))
            {
                return false;
            }

            if (max != null)
            {
                return value <= max;
            }

            return true;
        }

        /// <summary>
        /// A null value fails even when no bound is set. Otherwise bounds are inclusive, so min 0.5
        /// accepts 0.5 and rejects 0.49.
        /// </summary>
        private bool IsWithinRangeAndSet(double? value, double? min, double? max)
        {
            if (value != null)
            {
                if (min != null && !(value >= min))
                {
                    return false;
                }

                if (max != null)
                {
                    return value <= max;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The reverse null rule: a null value passes whatever the bounds, and a set value must lie
        /// within the inclusive bounds.
        /// </summary>
        private bool IsWithinRangeOrNull(double? value, double? min, double? max)
        {
            if (value == null)
            {
                return true;
            }

            if (min != null || max != null)
            {
                if (min != null && !(value >= min))
                {
                    return false;
                }

                if (max != null)
                {
                    return value <= max;
                }

                return true;
            }

            return true;
        }
    }
}
