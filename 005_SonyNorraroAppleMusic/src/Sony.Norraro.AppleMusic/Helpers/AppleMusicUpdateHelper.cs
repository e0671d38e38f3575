/*
 * Turns Apple Music API song and album responses into rows and saves songs plus their artists,
 * song-artist links and albums, grouped by storefront. SaveSongsWithRelatedDataAsync awaits four
 * steps in turn: songs in chunks of 100, then artists fetched in chunks of 25, then one link save
 * per song, then albums fetched in chunks of 25 and bulk inserted. Only the song step lets an
 * exception escape and stop the rest; the artist, link and album steps log failures per batch or
 * song and go on.
 */
using MoreLinq;
using NLog;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Models;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic.Helpers
{
    public class AppleMusicUpdateHelper
    {
        private readonly AppleMusicApi _appleMusicApi;
        private readonly AppleMusicSongManager _appleMusicSongManager;

        /// <summary>
        /// Used as the chunk size for both artist and album requests, e.g. 60 ids give chunks of
        /// 25, 25 and 10.
        /// </summary>
        private const int _MaxArtistBatchSize = 25;

        public AppleMusicUpdateHelper(AppleMusicApi appleMusicApi, AppleMusicSongManager appleMusicSongManager)
        {
            _appleMusicApi = appleMusicApi;
            _appleMusicSongManager = appleMusicSongManager;
        }

        public async Task SaveSongsWithRelatedDataAsync(
            IList<AppleMusicSong> songs,
            Logger logger)
        {
            // A failure here is not caught, so the artist, link and album steps never run.
            await BatchSaveSongsToDatabaseAsync(songs, logger);
            await SaveSongRelatedArtistsAsync(songs, logger);
            await SaveSongArtistConnectionAsync(songs, logger);
            await SaveSongRelatedAlbumsAsync(songs, logger);
        }

        public async Task<List<AppleMusicSong>> FetchAppleMusicSongsAsync(string storefront,
            IEnumerable<long> songIds)
        {
            var response = await _appleMusicApi.GetSongsAsync(storefront, songIds);

            // Null entries and entries without attributes are dropped, so the result can be
            // shorter than songIds.
            var result = response.Where(s => s?.attributes != null).Select(s =>
            {
                var attribute = s.attributes;
                var artists = s.relationships?.artists?.data;
                var albums = s.relationships?.albums?.data;
                // Storefront comes from the argument, not the response, so every song returned is
                // tagged with the requested storefront.
                return new AppleMusicSong
                {
                    Id = s.id,
                    AlbumId = albums?.FirstOrDefault()?.id ?? 0,
                    ArtistId = artists?.FirstOrDefault()?.id ?? 0,
                    ArtistIds = artists?.Select(a => a.id).ToList(),
                    ArtistName = attribute.artistName,
                    ArtworkUrl = attribute.artwork?.url,
                    ComposerName = attribute.composerName,
                    DiscNumber = attribute.discNumber,
                    Duration = attribute.durationInMillis,
                    Name = attribute.name,
                    Storefront = storefront,
                    TrackNumber = attribute.trackNumber,
                    Isrc = attribute.isrc,
                    ReleaseDate = ExtractReleaseDateFromString(attribute.releaseDate),
                };
            });
            return result.ToList();
        }

        private async Task BatchSaveSongsToDatabaseAsync(ICollection<AppleMusicSong> songs, Logger logger)
        {
            // An empty list returns at once; a null list throws from Any.
            if (!songs.Any())
            {
                return;
            }

            logger.Debug($"Saving {songs.Count} songs to database.");
            // MoreLinq Batch yields chunks of at most 100, e.g. 250 songs become 100, 100 and 50.
            var songBatches = songs.Batch(100).ToList();

            // ForEachAsync is passed 1 here, against 10 for albums and links and 2 for artists.
            await songBatches.ForEachAsync(1, async songBatch =>
            {
                var songBatchList = songBatch.ToList();
                await _appleMusicSongManager.AddOrUpdateSongsAsync(songBatchList);
            });
        }

        private async Task SaveSongRelatedAlbumsAsync(IEnumerable<AppleMusicSong> songs, Logger logger)
        {
            foreach (var storefrontSongs in songs.GroupBy(p => p.Storefront))
            {
                var storefront = storefrontSongs.Key;
                // Distinct ids mean an album shared by several songs is fetched and inserted once
                // per storefront.
                var albumIds = storefrontSongs.Select(s => s.AlbumId).Distinct().ToList();

                logger.Debug($"Start saving albums for {albumIds.Count} songs in {storefront}.");
                try
                {
                    var batches = albumIds.Batch(_MaxArtistBatchSize).ToList();
                    await batches.ForEachAsync(10, async albumIdBatch =>
                    {
                        // A failed fetch or insert loses only this chunk; other chunks still run.
                        try
                        {
                            var albums = await FetchAppleMusicAlbumsAsync(storefront, albumIdBatch);
                            await PetaPoco.Business.PetaPocoRepository.Instance
                                .BulkInsertAsync(albums, runAsInsertAlways: true);
                            logger.Debug($"Saved {albums.Count} albums.");
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Could not load batch of albums");
                        }
                    });
                }
                catch (Exception e)
                {
                    logger.Error(e, "Could not load albums from " + storefront);
                }
            }
        }

        private async Task SaveSongRelatedArtistsAsync(ICollection<AppleMusicSong> allSongs, Logger logger)
        {
            //Isolate all storefronts and artist ids
            var distinctArtists = allSongs
                .Where(p => p.ArtistIds != null)
                .SelectMany(
                    s => s.ArtistIds,
                    (song, artistId) => new
                    {
                        song.Storefront,
                        ArtistId = artistId,
                    }).Distinct().ToList();
            logger.Debug($"Identified {distinctArtists.Count} combinations of storefront and artist.");
            foreach (var storefrontArtists in distinctArtists.GroupBy(p => p.Storefront))
            {
                var storefront = storefrontArtists.Key;
                var artistIds = storefrontArtists.Select(p => p.ArtistId).Distinct().ToList();
                logger.Debug($"Getting {artistIds.Count} artists in {storefront}");
                await artistIds.Batch(_MaxArtistBatchSize).ToList().ForEachAsync(2,
                    async batchArtistIds =>
                    {
                        // An exception while fetching, mapping or saving drops only this chunk of
                        // artists and is logged.
                        try
                        {
                            var artistResponse =
                                await _appleMusicApi.GetArtistsAsync(storefront, batchArtistIds);
                            var artists = artistResponse
                                .Select(a => new AppleMusicArtist
                                {
                                    Storefront = storefront,
                                    Id = a.id,
                                    Name = a.attributes.name,
                                }).ToList();
                            await _appleMusicSongManager.AddOrUpdateArtistsAsync(storefront, artists);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Could not load artist-batch");
                        }
                    });
                logger.Debug($"Done saving {artistIds.Count} artists in {storefront}");
            }
        }

        private async Task SaveSongArtistConnectionAsync(ICollection<AppleMusicSong> songs, Logger logger)
        {
            // Links are saved per song, so each storefront's songs go through the manager one at a
            // time in the delegate.
            foreach (var storefrontSongs in songs.GroupBy(p => p.Storefront))
            {
                var storefront = storefrontSongs.Key;
                logger.Debug($"Start saving song-artist-connections for {storefrontSongs.Count()} songs in {storefront}.");
                await storefrontSongs.ToList().ForEachAsync(10, async song =>
                {
                    // A failing song is logged with its id and storefront and the rest still get
                    // their links saved.
                    try
                    {
                        await _appleMusicSongManager.AddOrUpdateSongArtistConnectionsAsync(storefront, song);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, $"Could not save song-artist-connection for {song.Id} in {storefront}");
                    }
                });
                logger.Debug($"Done saving song-artist-connections for {storefrontSongs.Count()} songs in {storefront}.");
            }
        }

        private async Task<List<AppleMusicAlbum>> FetchAppleMusicAlbumsAsync(
            string storefront,
            IEnumerable<long> albumIdsBatch)
        {
            var response = await _appleMusicApi.GetAlbumsAsync(storefront, albumIdsBatch);

            // Same filtering as for songs: null albums or albums without attributes are skipped.
            return response.Where(a => a?.attributes != null).Select(a =>
            {
                var attribute = a.attributes;
                return new AppleMusicAlbum
                {
                    Id = a.id,
                    ArtistName = attribute.artistName,
                    ArtworkUrl = attribute.artwork?.url,
                    Storefront = storefront,
                    Name = attribute.name,
                    Copyright = attribute.copyright,
                    IsMasteredForItunes = attribute.isMasteredForItunes,
                    IsSingle = attribute.isSingle,
                    RecordLabel = attribute.recordLabel,
                    ReleaseDate = ExtractReleaseDateFromString(attribute.releaseDate),
                    ReleaseYear = ExtractAlbumReleaseYear(attribute.releaseDate),
                    TrackCount = attribute.trackCount,
                };
            }).ToList();
        }

        private static DateTime? ExtractReleaseDateFromString(string attributesReleaseDate)
        {
            // DateTime.TryParse uses the current culture; null, empty or unreadable text fails and
            // yields null, while "2020-05-01" gives that date.
            if (DateTime.TryParse(attributesReleaseDate, out var result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Falls back from a date to a bare integer, so "2020-05-01" yields 2020 and text that
        /// DateTime rejects but int accepts yields that integer; anything else yields null.
        /// </summary>
        private int? ExtractAlbumReleaseYear(string attributesReleaseDate)
        {
            if (DateTime.TryParse(attributesReleaseDate, out var date))
            {
                return date.Year;
            }

            if (int.TryParse(attributesReleaseDate, out var year))
            {
                return year;
            }

            return null;
        }
    }
}
