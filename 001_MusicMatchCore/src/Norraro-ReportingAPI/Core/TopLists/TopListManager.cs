/*
 * Stores and reads playlist-track top lists, each keyed by a filter combination of release type,
 * country, time span and optional buzz category. Combinations are loaded into the distributed
 * cache and searched in memory, and adding one clears that cache. Writers replace a combination's
 * entries and upsert per-ISRC playlist totals. GetToplistAsync joins entries, tracks, artists and
 * totals into view models, with one model per ISRC.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.Utility.Extensions;
using MoreLinq;

namespace Sony.Norraro.Core.TopLists
{
    public class TopListManager
    {
        private readonly DistributedCacheHandler _distributedCacheHandler;
        
        public TopListManager(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        public List<PlaylistTrackFilterCombination> GetFilteringCombinations()
        {
            var cacheKey = GetFilteringCombinationCacheKey();
            // A miss, or a cached value of another type, reloads every combination from the
            // read-only repository and caches the list, even when it is empty.
            var cachedResult = _distributedCacheHandler.Get(cacheKey) as List<PlaylistTrackFilterCombination>;
            if (cachedResult == null)
            {
                cachedResult = PetaPocoRepository.ReadOnlyInstance.Fetch<PlaylistTrackFilterCombination>();
                _distributedCacheHandler.Put(cacheKey, cachedResult);
            }
            return cachedResult;
        }

        public string GetFilteringCombinationCacheKey()
        {
            return "FilteringCombinations";
        }

        private PlaylistTrackFilterCombination GetFilteringCombination(TrackReleaseType trackReleaseType, string countryCode, TopListType topListType, int? buzzCategoryId)
        {
            // SingleOrDefault returns null when no combination matches and throws when more than
            // one does; a null buzz category matches only rows whose BuzzCategoryId is also null.
            return GetFilteringCombinations().SingleOrDefault(f =>
                f.TrackReleaseType == trackReleaseType
                && f.CountryCode == countryCode
                && f.TimeSpanType == topListType 
                && f.BuzzCategoryId == buzzCategoryId);
        }

        public PlaylistTrackFilterCombination AddFilteringCombination(PlaylistTrackFilterCombination playlistTrackFilterCombination)
        {
            var insertedId = PetaPocoRepository.Instance.Insert(playlistTrackFilterCombination);
            // Removing the cached list after the insert makes the next lookup reload and see the
            // new row.
            _distributedCacheHandler.Remove(GetFilteringCombinationCacheKey());
            playlistTrackFilterCombination.Id = insertedId;
            return playlistTrackFilterCombination;
        }

        public async Task SetTopListAsync(PlaylistTrackFilterCombination combination, List<PlaylistTrackTopListEntry> toplist)
        {
            // Old entries for the combination are deleted first, so a null or empty toplist leaves
            // it with no entries. Each new entry must already carry combination.Id in
            // CombinationId, because nothing here sets it.
            PetaPocoRepository.Instance.Delete<PlaylistTrackTopListEntry>("WHERE CombinationId=@0", combination.Id);
            if (toplist != null && toplist.Any())
            {
                await PetaPocoRepository.Instance.BulkInsertAsync(toplist);
            }
        }

        public async Task SetTrackTotalPlaylistsAsync(Dictionary<string, int> isrcPlaylistCount)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Each batch of up to 100 pairs becomes one multi-row upsert; 250 pairs run three
                // statements of 100, 100 and 50 rows, and an empty dictionary runs none.
                foreach (var batch in isrcPlaylistCount.Batch(100))
                {
                    var batchItems = batch.ToList();
                    // Parameter names restart at index 0 in every batch, which works because each
                    // batch gets its own command: (@isrc0, @total0), (@isrc1, @total1) and so on.
                    var args = batchItems.Select((i, index) => $"(@isrc{index}, @total{index})");
                    var command = new MySqlCommand($"INSERT INTO tblSpotifyPlaylistTrackToplistTotal (isrc, TotalPlaylists) VALUES {string.Join(",",args)} ON DUPLICATE KEY UPDATE totalPlaylists = VALUES(totalPlaylists); ", conn);
                    for (var index = 0; index < batchItems.Count; index++)
                    {
                        command.Parameters.AddWithValue($"@isrc{index}", batchItems[index].Key);
                        command.Parameters.AddWithValue($"@total{index}", batchItems[index].Value);
                    }
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        public async Task<List<MostPlaylistedTrackViewModel>> GetToplistAsync(TrackReleaseType trackReleaseType, string countryCode, TopListType topListType, int? buzzCategoryId)
        {
            var filteringCombination = GetFilteringCombination(trackReleaseType, countryCode, topListType, buzzCategoryId);
            // An unknown combination gives an empty list rather than null.
            if (filteringCombination == null)
                return new List<MostPlaylistedTrackViewModel>();
            // Rows arrive once per ISRC and artist, so this map folds several rows into one model
            // per ISRC.
            var trackTopListEntries = new Dictionary<string, MostPlaylistedTrackViewModel>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The subquery picks one track per ISRC, and the inner join on the totals table
                // drops ISRCs without a stored total. Rows of one ISRC share its CountInFilter and
                // are ordered by ArtistOrder.
                var query = $@"SELECT tl.isrc, tl.CountInFilter, t.TrackId, t.Name, a.ArtistId, a.Name, ta.ArtistOrder, tlt.TotalPlaylists 
 FROM tblSpotifyPlaylistTrackTopList as tl 
 INNER JOIN tblSpotifyTrack2 AS t ON t.trackId = (SELECT trackId FROM tblSpotifyTrack2 WHERE isrc=tl.isrc LIMIT 1) 
 INNER JOIN tblSpotifyTrackArtist AS ta ON t.TrackId = ta.TrackId 
 INNER JOIN tblSpotifyArtist AS a ON a.ArtistId = ta.ArtistId 
 INNER JOIN tblSpotifyPlaylistTrackToplistTotal AS tlt ON tl.Isrc = tlt.isrc 
 WHERE CombinationId = @combinationId 
 GROUP BY tl.isrc, a.artistId 
 ORDER BY CountInFilter DESC, ArtistOrder ASC 
";
                var command = new MySqlCommand(query, conn);
                command.Parameters.AddWithValue("@combinationId", filteringCombination.Id);
                var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns by position: 0 isrc, 1 CountInFilter, 2 TrackId, 3 track name, 4
                    // ArtistId, 5 artist name, 6 ArtistOrder, 7 TotalPlaylists.
                    var isrc = reader.GetString(0);
                    var trackEntry = trackTopListEntries.GetValueOrDefault(isrc);
                    // The first row for an ISRC, which has its lowest ArtistOrder, creates the
                    // model and sets ArtistName from that artist.
                    if (trackEntry == null)
                    {
                        var countInFilter = reader.GetInt32(1);

                        var trackUri = SpotifyLink.FromTrackId(reader.GetString(2)).Uri;
                        var trackName = reader.GetString(3);
                        var artistId = reader.GetString(4);

                        var artistName = reader.GetString(5);
                        var artistOrder = reader.GetInt32(6);
                        var totalPlaylists = reader.GetInt32(7);
                        trackEntry = new MostPlaylistedTrackViewModel {ISRC = isrc, CountInFilter = countInFilter, TrackUri = trackUri, TrackName = trackName, ArtistName = artistName, TotalPlaylists = totalPlaylists};

                        trackEntry.Artists.Add(new SpotifyArtistReferenceViewModel {Name= artistName, Uri = SpotifyLink.FromArtistId(artistId).Uri });
                        trackTopListEntries.Add(isrc, trackEntry);
                    }
                    else
                    {
                        // Later rows for the same ISRC only append their artist, giving, for
                        // example, Artists [A, B] with ArtistName A.
                        var artistId = reader.GetString(4);

                        var artistName = reader.GetString(5);
                        var artistOrder = reader.GetInt32(6);
                        trackEntry.Artists.Add(new SpotifyArtistReferenceViewModel { Name = artistName, Uri = SpotifyLink.FromArtistId(artistId).Uri });
                    }
                }
            }

            return trackTopListEntries.Select(p => p.Value).ToList();
        }
    }
}
